/*
 * Finds a signing certificate in the current user's store once the Windows smart card API confirms
 * a card is present, and signs data with that certificate's private key through CryptoAPI. It also
 * checks revocation over OCSP with the BouncyCastle library. Card detection opens a context, takes
 * the first reader's name and polls its state once; the stricter check also compares the card's
 * ATR bytes. OCSP checks build a request from an issuer certificate taken from embedded resources
 * or a file, post it over HTTP, verify the responder's signature and map the matching entry to an
 * OCSPStatus.
 */
using wellaDex.Properties;
using braviMex.telvidex.Class;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace telvidex
{
  /// <summary>
  /// All members are static; the only state kept between calls is the certificate store field and
  /// the last detected certificate type.
  /// </summary>
  public class ModuloCriptografico
  {
    /// <summary>
    /// Shared across calls: AbrirAlmacenCertificados opens it and CerrarAlmacenCertificados sets it
    /// back to null, so null means no store is open.
    /// </summary>
    private static X509Store store;

    /// <summary>
    /// Returns true unconditionally, so the driver check in ObtenerCertificadoDNIe never throws.
    /// </summary>
    public static bool libreriasDNIeCargadas()
    {
      return true;
    }

    /// <summary>
    /// Creates a PC/SC resource manager context; a nonzero return is an error code, and a context
    /// that was obtained must later be passed to SCardReleaseContext.
    /// </summary>
    [DllImport("Winscard.dll")]
    public static extern int SCardEstablishContext(ModuloCriptografico.SmartCardScope scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

    /// <summary>
    /// Waits up to timeout milliseconds for a reader state that differs from CurrentState, then
    /// writes EventState and the ATR fields back; count is the number of ReaderState entries, here
    /// one.
    /// </summary>
    [DllImport("Winscard.dll", CharSet = CharSet.Ansi)]
    public static extern int SCardGetStatusChange(IntPtr context, uint timeout, ref ModuloCriptografico.ReaderState readerState, uint count);

    [DllImport("Winscard.dll")]
    public static extern int SCardReleaseContext(IntPtr context);

    /// <summary>
    /// Called first with a null reader buffer to learn the required length in pcchReaders, then
    /// again with a buffer of that size to receive NUL-terminated reader names.
    /// </summary>
    [DllImport("Winscard.dll", CharSet = CharSet.Ansi)]
    public static extern int SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders);

    /// <summary>
    /// PC/SC share-mode codes for connecting to a card.
    /// </summary>
    public static int SCARD_SHARE_SHARED = 2;
    public static int SCARD_SHARE_EXCLUSIVE = 1;
    public static int SCARD_SHARE_DIRECT = 3;

    /// <summary>
    /// PC/SC protocol codes; the values 1, 2 and 4 are distinct bits.
    /// </summary>
    public static int SCARD_PROTOCOL_T0 = 1;
    public static int SCARD_PROTOCOL_T1 = 2;
    public static int SCARD_PROTOCOL_RAW = 4;

    /// <summary>
    /// Managed mirror of the PC/SC protocol control header: a protocol identifier followed by the
    /// structure length, laid out sequentially for marshaling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class SCARD_IO_REQUEST
    {
      internal uint dwProtocol;
      internal int cbPciLength;
      public SCARD_IO_REQUEST()
      {
        dwProtocol = 0;
      }
    }

    /// <summary>
    /// Returns the first certificate in the personal store whose issuer contains a fixed literal,
    /// but only after ConectarTarjeta reports a card. Throws DNIeCardNotFoundException when no card
    /// is detected and DNIeKeyStoreException when the store is empty or nothing matches.
    /// </summary>
    public static X509Certificate2 ObtenirCertificat_T_CARD(string tipoCertificado)
    {
      try
      {
        if (!ConectarTarjeta())
        {
          throw new DNIeCardNotFoundException("Tarja digital no conectada");
        }

        // StoreName.My on its own opens the current user's location; with no using block, the
        // store is closed explicitly on every branch.
        X509Store certStore = new X509Store(StoreName.My);
        certStore.Open(OpenFlags.ReadOnly);

        // Both branches close the store; a match returns from inside the loop, and anything else
        // reaches the final throw.
        if (certStore.Certificates.Count > 0)
        {
          foreach (X509Certificate2 cert in certStore.Certificates)
          {
            System.Console.WriteLine("Certificate: " + cert.ToString());
            if (cert.Issuer.Contains("IDCat"))
            {
              System.Console.WriteLine("Certificate: " + cert.ToString());
              certStore.Close();
              return cert;
            }
          }
          certStore.Close();
        }
        else
        {
          certStore.Close();

        }

      }
      catch (Exception e)
      {
        throw e;
      }
      // Reached only when no certificate matched, including when the store was empty.
      throw new DNIeKeyStoreException("Certificat no trobat");
    }

    /// <summary>
    /// Returns the first certificate whose issuer simple name contains a fixed literal and whose
    /// subject contains tipoCertificado. An empty tipoCertificado matches any subject, because
    /// String.Contains returns true for an empty string. ConectarTarjetaDNIe must first confirm a
    /// card with the expected ATR.
    /// </summary>
    public static X509Certificate2 ObtenerCertificadoDNIe(string tipoCertificado)
    {
      try
      {
        if (!libreriasDNIeCargadas())
        {
          throw new DNIeDriversNotFoundException("Drivers no instal·lats");
        }
        if (!ConectarTarjetaDNIe())
        {
          throw new DNIeCardNotFoundException("Tarja digital no conectada");
        }
        // Closing first forces AbrirAlmacenCertificados to create a fresh store, since it opens
        // one only when the shared field is null; certificates added since the last call are
        // therefore seen.
        CerrarAlmacenCertificados();
        AbrirAlmacenCertificados();
        foreach (X509Certificate2 cert in store.Certificates)
        {
          // Passing true to GetNameInfo reads the issuer's name rather than the subject's.
          if (cert.GetNameInfo(X509NameType.SimpleName, true).Contains("AC DNIE") && cert.Subject.Contains(tipoCertificado))
          {
            // The shared store is closed before returning, so no store stays open between calls.
            CerrarAlmacenCertificados();
            return cert;
          }
        }
        CerrarAlmacenCertificados();
      }
      catch (Exception e)
      {
        throw e;
      }
      throw new DNIeKeyStoreException("Certificat no trobat");
    }

    /// <summary>
    /// Opens the current user's personal store, read-only because no write flag is given;
    /// OpenExistingOnly requires the store to exist already. Does nothing when a store is already
    /// open.
    /// </summary>
    private static void AbrirAlmacenCertificados()
    {
      if (store == null)
      {
        store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
      }
    }

    /// <summary>
    /// Safe to call twice: the second call sees null and returns.
    /// </summary>
    private static void CerrarAlmacenCertificados()
    {
      if (store != null)
      {
        store.Close();
        store = null;
      }
    }

    /// <summary>
    /// Reports whether a card is present in the first reader listed by PC/SC, without checking what
    /// card it is. The context is released before the listing error is thrown and before the result
    /// is evaluated.
    /// </summary>
    public static bool ConectarTarjeta()
    {
      bool cardDetected = false;

      byte[] mszGroups = null;
      uint pcchReaders = 0;

      IntPtr context;

      // Scope System is 2; a nonzero result means no context was created, so nothing has to be
      // released before the throw.
      if (ModuloCriptografico.SCardEstablishContext(ModuloCriptografico.SmartCardScope.System, IntPtr.Zero, IntPtr.Zero, out context) != 0)
      {
        throw new DNIeException("Error al adquirir el context. Verifiqui l'existència de Drivers");
      }

      // This sizing call passes no buffer; on success pcchReaders holds the length of the whole
      // reader list, separators and final terminators included.
      if (ModuloCriptografico.SCardListReaders(context, mszGroups, null, ref pcchReaders) != 0)
      {
        ModuloCriptografico.SCardReleaseContext(context);
        throw new DNIeCardNotFoundException("Error en ScardListReaders. Verifiqui l'existència de tarja digital.");
      }
      // One byte per character in the ANSI call, so a returned count of 20 gives a 20-byte buffer.
      Byte[] mszReaders = new Byte[pcchReaders];

      ModuloCriptografico.SCardListReaders(context, mszGroups, mszReaders, ref pcchReaders);
      char[] charReader = new Char[pcchReaders];
      int indexChar = 0;
      // Copies only up to the first NUL, so only the first reader name is used; for the list
      // "A\0B\0\0" the loop stops at index 1. The rest of charReader stays '\0', and the native
      // side stops at the first NUL of the marshaled ANSI string.
      for (indexChar = 0; indexChar < pcchReaders && mszReaders[indexChar] != 0; indexChar++)
      {
        charReader[indexChar] = Convert.ToChar(mszReaders[indexChar]);
      }
      ModuloCriptografico.ReaderState readerState = new ModuloCriptografico.ReaderState();
      readerState.Reader = new String(charReader);
      readerState.UserData = IntPtr.Zero;
      // With Unaware as the current state, SCardGetStatusChange reports the reader's present state
      // at once instead of waiting for a change.
      readerState.CurrentState = ModuloCriptografico.SmartCardState.Unaware;
      readerState.EventState = ModuloCriptografico.SmartCardState.Unknown;
      readerState.atrLength = 0;

      // The timeout is in milliseconds, and one ReaderState entry is passed.
      ModuloCriptografico.SCardGetStatusChange(context, 10, ref readerState, 1);
      ModuloCriptografico.SCardReleaseContext(context);

      // Both bits must be set: Changed confirms EventState differs from the Unaware state passed
      // in, and Present means a card is in the reader. An empty reader reports Empty instead,
      // which yields false.
      if (((readerState.EventState & ModuloCriptografico.SmartCardState.Changed) != 0) && ((readerState.EventState & ModuloCriptografico.SmartCardState.Present) != 0))
      {
        cardDetected = true;
      }
      else
      {
        cardDetected = false;
      }

      return cardDetected;
    }

    /// <summary>
    /// Runs the same detection sequence as ConectarTarjeta, with the added requirement that
    /// checkDNIeCard accept the card's ATR bytes.
    /// </summary>
    public static bool ConectarTarjetaDNIe()
    {
      bool cardDetected = false;

      byte[] mszGroups = null;
      uint pcchReaders = 0;

      IntPtr context;

      if (ModuloCriptografico.SCardEstablishContext(ModuloCriptografico.SmartCardScope.System, IntPtr.Zero, IntPtr.Zero, out context) != 0)
      {
        throw new DNIeException("Error al adquirir el context. Verifiqui l'existència de Drivers");
      }

      if (ModuloCriptografico.SCardListReaders(context, mszGroups, null, ref pcchReaders) != 0)
      {
        ModuloCriptografico.SCardReleaseContext(context);
        throw new DNIeCardNotFoundException("Error en ScardListReaders. Verifiqui l'existència de tarja digital.");
      }
      Byte[] mszReaders = new Byte[pcchReaders];

      ModuloCriptografico.SCardListReaders(context, mszGroups, mszReaders, ref pcchReaders);
      char[] charReader = new Char[pcchReaders];
      int indexChar = 0;
      for (indexChar = 0; indexChar < pcchReaders && mszReaders[indexChar] != 0; indexChar++)
      {
        charReader[indexChar] = Convert.ToChar(mszReaders[indexChar]);
      }
      ModuloCriptografico.ReaderState readerState = new ModuloCriptografico.ReaderState();
      readerState.Reader = new String(charReader);
      readerState.UserData = IntPtr.Zero;
      readerState.CurrentState = ModuloCriptografico.SmartCardState.Unaware;
      readerState.EventState = ModuloCriptografico.SmartCardState.Unknown;
      readerState.atrLength = 0;

      ModuloCriptografico.SCardGetStatusChange(context, 10, ref readerState, 1);
      ModuloCriptografico.SCardReleaseContext(context);

      // checkDNIeCard returns 1 only on a full match; its 0 and -1 results both count as no card
      // here. The ATR is read from readerState after the context is released, which works because
      // the bytes were already copied into the struct.
      if (((readerState.EventState & ModuloCriptografico.SmartCardState.Changed) != 0) && ((readerState.EventState & ModuloCriptografico.SmartCardState.Present) != 0) && (ModuloCriptografico.checkDNIeCard(readerState) == 1))
      {
        cardDetected = true;
      }
      else
      {
        cardDetected = false;
      }

      return cardDetected;
    }

    /// <summary>
    /// Returns every byte of a seekable stream from position 0, wherever it was positioned, and
    /// restores the original position afterwards even when reading throws. The buffer starts at
    /// 4096 bytes and doubles when full. For a 5000-byte stream, the reads fill 4096 bytes and
    /// ReadByte finds a 4097th. The buffer then grows to 8192 with that byte at index 4096, the
    /// remaining 903 bytes follow, and the result is trimmed to 5000.
    /// </summary>
    public static byte[] ReadToEnd(Stream stream)
    {
      long originalPosition = 0;
      originalPosition = stream.Position;
      stream.Position = 0;
      try
      {
        byte[] readBuffer = new byte[4096];

        int totalBytesRead = 0;
        int bytesRead;

        // Each read continues at offset totalBytesRead; once the buffer is full the count becomes
        // zero, Read returns 0 and the loop ends unless the probe below has grown the buffer.
        while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
        {
          totalBytesRead += bytesRead;

          // ReadByte probes for more data only when the buffer is exactly full, so a stream of
          // exactly 4096 bytes never causes a resize.
          if (totalBytesRead == readBuffer.Length)
          {
            int nextByte = stream.ReadByte();
            if (nextByte != -1)
            {
              byte[] temp = new byte[readBuffer.Length * 2];
              Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
              Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
              readBuffer = temp;
              totalBytesRead++;
            }
          }
        }

        byte[] buffer = readBuffer;
        // An empty stream leaves totalBytesRead at 0 and yields an empty array; an exact fit
        // returns the working buffer itself without copying.
        if (readBuffer.Length != totalBytesRead)
        {
          buffer = new byte[totalBytesRead];
          Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
        }
        return buffer;
      }
      finally
      {
        stream.Position = originalPosition;
      }
    }

    /// <summary>
    /// Signs input with the certificate's private key through CryptoAPI. It acquires the key's
    /// provider handle, hashes the data with SHA-1 in 4096-byte chunks, signs the hash and converts
    /// the byte order. The finally block destroys the hash object and releases the provider when
    /// the acquire call says the caller owns it.
    /// </summary>
    public static byte[] SignSHA1withRSA(X509Certificate2 certificate, byte[] input)
    {
      IntPtr hCryptProv = IntPtr.Zero;
      bool shouldRelease = false;
      IntPtr hHash = IntPtr.Zero;
      byte[] result = null;

      try
      {
        IntPtr certHandle = certificate.Handle;
        // Passed by reference: the acquire call overwrites it with the key spec it actually found,
        // and that value is then used for signing.
        int keyNumber = (int)KeySpec.AT_SIGNATURE;

        // This call sets shouldRelease, which tells the finally block whether this method must
        // free the provider handle.
        if (!Crypto.CryptAcquireCertificatePrivateKey(certHandle, 6, IntPtr.Zero, ref hCryptProv, ref keyNumber, ref shouldRelease))
        {
          throw new CryptographicException(Marshal.GetLastWin32Error());
        }

        if (!Crypto.CryptCreateHash(hCryptProv, Crypto.CALG_SHA1, IntPtr.Zero, 0, ref hHash))
        {
          throw new CryptographicException(Marshal.GetLastWin32Error());
        }

        MemoryStream stream = new MemoryStream(input);
        byte[] buf = new byte[4096];

        // Hashing in 4096-byte pieces gives the same digest as hashing input in one call; an empty
        // input makes no CryptHashData call and signs the hash of zero bytes.
        for (int bytesRead = stream.Read(buf, 0, buf.Length); 0 < bytesRead; bytesRead = stream.Read(buf, 0, buf.Length))
        {
          if (!Crypto.CryptHashData(hHash, buf, bytesRead, 0))
          {
            throw new CryptographicException(Marshal.GetLastWin32Error());
          }
        }

        // Two-call pattern: a null buffer returns the required signature length, for example 256
        // for a 2048-bit key, and the second call fills a buffer of that size.
        int signatureSize = 0;
        if (!Crypto.CryptSignHash(hHash, keyNumber, null, 0, null, ref signatureSize))
        {
          throw new CryptographicException(Marshal.GetLastWin32Error());
        }
        result = new byte[signatureSize];
        if (!Crypto.CryptSignHash(hHash, keyNumber, null, 0, result, ref signatureSize))
        {
          throw new CryptographicException(Marshal.GetLastWin32Error());
        }

        // CryptSignHash emits little-endian bytes, while RSA signatures are exchanged big-endian;
        // for a 256-byte signature, byte 255 becomes byte 0.
        Array.Reverse(result);
      }
      finally
      {
        // hHash stays zero if hash creation never succeeded, so only a created hash is destroyed.
        if (hHash != IntPtr.Zero)
        {
          if (!Crypto.CryptDestroyHash(hHash))
          {
            throw new CryptographicException(Marshal.GetLastWin32Error());
          }
        }

        // The provider is released only when the acquire call reported that the caller must free
        // it.
        if (shouldRelease)
        {
          if (hCryptProv != IntPtr.Zero)
          {
            if (!Crypto.CryptReleaseContext(hCryptProv, 0))
            {
              throw new CryptographicException(Marshal.GetLastWin32Error());
            }
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Bit values of the PC/SC reader state; EventState can carry several at once, so tests use
    /// bitwise AND as in ConectarTarjeta.
    /// </summary>
    [Flags]
    public enum SmartCardState
    {
      Unaware = 0x00,
      Ignore = 0x01,
      Changed = 0x02,
      Unknown = 0x04,
      Unavailable = 0x08,
      Empty = 0x10,
      Present = 0x20,
      AtrMatch = 0x40,
      Exclusive = 0x80,
      InUse = 0x100,
      Mute = 0x200,
      Unpowered = 0x400
    }

    /// <summary>
    /// SCardEstablishContext receives the numeric values 0, 1 and 2; both detection methods use
    /// System.
    /// </summary>
    public enum SmartCardScope
    {
      User,
      Local,
      System
    }

    /// <summary>
    /// Good is zero and every failure outcome is negative.
    /// </summary>
    public enum OCSPStatus
    {
      Good = 0,
      Revoked = -1,
      Unknown = -2,
      Invalid = -3
    }

    /// <summary>
    /// Sequential managed layout of the PC/SC reader-state record: reader name as an ANSI string
    /// pointer, user data, current and event state, ATR length, then the ATR bytes as separate
    /// fields from atr1 onward so they marshal inline.
    /// </summary>
    public struct ReaderState
    {
      [MarshalAs(UnmanagedType.LPStr)]
      public string Reader;
      public IntPtr UserData;
      public ModuloCriptografico.SmartCardState CurrentState;
      public ModuloCriptografico.SmartCardState EventState;
      /// <summary>
      /// Number of valid ATR bytes written by SCardGetStatusChange; the detection methods set it to
      /// 0 before the call.
      /// </summary>
      public uint atrLength;
      public byte atr1;
      public byte atr2;
      public byte atr3;
      public byte atr4;
      public byte atr5;
      public byte atr6;
      public byte atr7;
      public byte atr8;
      public byte atr9;
      public byte atr10;
      public byte atr11;
      public byte atr12;
      public byte atr13;
      public byte atr14;
      public byte atr15;
      public byte atr16;
      public byte atr17;
      public byte atr18;
      public byte atr19;
      public byte atr20;
      public byte atr21;
      public byte atr22;
      public byte atr23;
      public byte atr24;
      public byte atr25;
      public byte atr26;
      public byte atr27;
      public byte atr28;
      public byte atr29;
      public byte atr30;
      public byte atr31;
      public byte atr32;
      public byte atr33;
    }

    /// <summary>
    /// Passes all arguments unchanged to the proxy-aware OCSP check; respMsg receives the
    /// human-readable outcome.
    /// </summary>
    public static OCSPStatus OCSP_validation(X509Certificate2 clientCertificate, out string respMsg, bool hasProxy, string ipProxy, string user, string password)
    {

      return OCSP_validationByCertificate(clientCertificate, out respMsg,hasProxy, ipProxy, user, password);
      
    }

    /// <summary>
    /// Issuer families; getCertificateType never returns ACCV.
    /// </summary>
    public enum CERTIFICATES_AUTHORIZATED
    {
      DNIE,
      TCAT,
      IDCAT,
      FNMT,
      ACCV,
      UNKNOWN
    }

    /// <summary>
    /// getResourceFromCertificate writes this field and OCSP_validationByCertificate reads it right
    /// after to pick the responder URL, so the resource lookup must run first. Being static, it is
    /// shared by every caller.
    /// </summary>
    private static CERTIFICATES_AUTHORIZATED currentCertificateType;

    /// <summary>
    /// Checks issuer substrings in a fixed order and returns the first match, so an issuer
    /// containing several literals gets the earliest one. Two different literals both map to TCAT,
    /// and anything unmatched is UNKNOWN.
    /// </summary>
    public static CERTIFICATES_AUTHORIZATED getCertificateType(X509Certificate2 clientCertificate)
    {
      String issuerData = clientCertificate.Issuer;

      if (issuerData.Contains("IDCat"))
        return CERTIFICATES_AUTHORIZATED.IDCAT;
      else if (issuerData.Contains("EC-Ciutadania"))
        return CERTIFICATES_AUTHORIZATED.TCAT;
      else if (issuerData.Contains("EC-SectorPublic"))
        return CERTIFICATES_AUTHORIZATED.TCAT; 
      else if (issuerData.Contains("FNMT"))
        return CERTIFICATES_AUTHORIZATED.FNMT;
      else if(issuerData.Contains("DNIE"))
        return CERTIFICATES_AUTHORIZATED.DNIE;
      else
        return CERTIFICATES_AUTHORIZATED.UNKNOWN;
    }

    /// <summary>
    /// Returns the embedded issuer certificate bytes used to build the OCSP request, choosing by
    /// issuer substring in its own order. It records the certificate type as a side effect. Two
    /// issuer families share one resource, and an unrecognized issuer gives null.
    /// </summary>
    private static byte[] getResourceFromCertificate(X509Certificate2 clientCertificate)
    {
      currentCertificateType = getCertificateType(clientCertificate);
      String issuerData = clientCertificate.Issuer;

      if (issuerData.Contains("IDCat"))
        return Resources.ec_sectorpublic;     
      else if (issuerData.Contains("EC-SectorPublic"))
        return Resources.ec_sectorpublic;
      else if (issuerData.Contains("EC-Ciutadania"))
        return Resources.ec_ciutadania;
      else if(issuerData.Contains("FNMT"))
        return Resources.AV_FNMT_DNIE;
      else if(issuerData.Contains("DNIE"))
        return Resources.AC_DNIE_001;
      else
        return null;
    }

    /// <summary>
    /// Checks a client certificate's revocation status over HTTP, using an issuer certificate from
    /// embedded resources. The alternate responder URL is used only for the TCAT type; every other
    /// type keeps the default. Good requires both a good response and an unexpired certificate, and
    /// an expired certificate with a good status is reported as Revoked. A path with no verified
    /// matching entry shows an error box and returns Invalid; exceptions show a box and are
    /// rethrown.
    /// </summary>
    private static OCSPStatus OCSP_validationByCertificate(X509Certificate2 clientCertificate, out string respMsg, bool hasProxy, string ipProxy, string user, string password)
    {
      try
      {
        byte[] bytesCertificate = getResourceFromCertificate(clientCertificate);

        string urlValidation = "http://ocsp.dnie.es";
        if (currentCertificateType == CERTIFICATES_AUTHORIZATED.TCAT)
          urlValidation = "http://ocsp.catcert.cat/";

        X509CertificateParser parser = new X509CertificateParser();

        // The request names the client certificate by hashes of the issuer's name and key plus the
        // client serial number, which is why the issuer certificate is needed.
        X509Certificate certificate = parser.ReadCertificate(bytesCertificate);
        OcspReqGenerator gen = new OcspReqGenerator();

        // Reparsed with BouncyCastle from the raw DER so that its serial number can be passed to
        // CertificateID.
        X509Certificate cert1 = new X509CertificateParser().ReadCertificate(clientCertificate.RawData);
        gen.AddRequest(new CertificateID("1.3.14.3.2.26", certificate, cert1.SerialNumber));

        var req = gen.Generate();

        byte[] x = req.GetEncoded();
        HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(urlValidation);

        // Send the request to the server     

        httpReq.Method = "POST";
        // Standard OCSP-over-HTTP media type; the body is the DER-encoded request, and
        // ContentLength must equal its length.
        httpReq.ContentType = "application/ocsp-request";
        httpReq.ContentLength = x.Length;

        if (hasProxy)
        {
          WebProxy proxy = new WebProxy(ipProxy, true);
          // Credentials are attached only when both user and password are non-empty; otherwise the
          // proxy is used without them.
          if (user != "" && password != "")
          {
            proxy.Credentials = new NetworkCredential(user, password);
          }
          httpReq.Proxy = proxy;
        }
        Stream stream = httpReq.GetRequestStream();
        stream.Write(x, 0, x.Length);
        stream.Close();

        OcspResp resp;
        using (HttpWebResponse httpResp = (HttpWebResponse)httpReq.GetResponse())
        {
          // Read the response from the server

          Stream s = httpResp.GetResponseStream();

          BufferedStream bs = new BufferedStream(s);

          // The response is fully parsed inside the using block, before the HTTP response is
          // disposed.
          resp = new OcspResp(bs);
        }

        // Zero is the OCSP successful response status; any other status goes straight to the
        // Invalid result.
        if (resp.Status == 0)
        {

          var bok = (BasicOcspResp)resp.GetResponseObject();

          // When the signature cannot be verified, the response list is replaced by an empty
          // array, so the loop finds nothing and the method returns Invalid.
          var map = VerificarFirmaOcsp(bok, certificate) ? bok.Responses : new SingleResp[0];

          // Rebuilt with the same hash algorithm, issuer and serial as the request, so Equals
          // matches the responder's entry for this certificate.
          var target = new CertificateID("1.3.14.3.2.26", certificate, cert1.SerialNumber);

          foreach (var singleResp in map)
          {
            CertificateID id2 = singleResp.GetCertID();
            if (target.Equals(id2))
            {
              Object status = singleResp.GetCertStatus();

              // CertificateStatus.Good is compared by reference against what GetCertStatus
              // returns.
              if (status == CertificateStatus.Good)
              {
                // Compares the current local time with NotAfter, which the platform also reports
                // in local time.
                if (System.DateTime.Now < clientCertificate.NotAfter)
                {
                  respMsg = String.Format("Validació OCSP ({0}): El certificat és vàlid", urlValidation);
                  return OCSPStatus.Good;
                }

                else
                {
                  respMsg = String.Format("Validació OCSP ({0}): El certificat expirat", urlValidation);
                  return OCSPStatus.Revoked;
                }

              }
              else if (status is RevokedStatus)
              {
                respMsg = String.Format("Validació OCSP ({0}): El certificat ha estat revocat", urlValidation); 
                return OCSPStatus.Revoked;
              }
              else
              {
                respMsg = String.Format("Validació OCSP ({0}): L'estat del certificat es desconegut", urlValidation);
                return OCSPStatus.Unknown;
              }
            }
          }

        }
        // Reached when the status is nonzero, the signature check failed or no entry matched the
        // target ID.
        respMsg = "Error en la petició OCSP";
        MessageBox.Show(respMsg, "Validació amb OCSP del certificat", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return OCSPStatus.Invalid;
      }
      catch (Exception e)
      {
        MessageBox.Show("OCSP_validationByCertificate-Exception: " + e.Message, "Validació amb OCSP del certificat", MessageBoxButtons.OK, MessageBoxIcon.Error);
        throw e;
      }
    }

    /// <summary>
    /// Variant without a proxy: it reads the issuer certificate from a file under the application's
    /// base directory and uses a fixed responder URL. A good status is returned without any expiry
    /// check. No message box is shown; a missing file throws DNIeACDNIeNotFoundException, and other
    /// exceptions reach the caller.
    /// </summary>
    public static OCSPStatus OCSP_validation(X509Certificate2 clientCertificate, out string respMsg)
    {

      String ac_catcert_csr = "";
      X509CertificateParser parser = new X509CertificateParser();

      ///Carreguem el certificat de la CA subordinada del certificat de l'usuari
      try
      {
        
        string strCurrentWorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
        ac_catcert_csr = @"certs\al_csrs.cer";
        FileStream acFile = null;
        // Checked before opening so that a missing file gives the specific exception; the catch
        // below covers a file that disappears in between.
        if (!File.Exists(strCurrentWorkingDirectory + ac_catcert_csr))
        {
          throw new DNIeACDNIeNotFoundException("CA subordinada del certificado no encontrada");
        }

        try
        {
          acFile = new FileStream(strCurrentWorkingDirectory + ac_catcert_csr, FileMode.Open);
        }
        catch (FileNotFoundException)
        {
          throw new DNIeACDNIeNotFoundException("");
        }

        // Parsed with BouncyCastle; the file stream is closed right after parsing.
        X509Certificate caCertificate = parser.ReadCertificate(acFile);
        acFile.Close();

        /// Generem la petició al servei ocsp
        OcspReqGenerator gen = new OcspReqGenerator();

        X509Certificate cert1 = new X509CertificateParser().ReadCertificate(clientCertificate.RawData);
        gen.AddRequest(new CertificateID("1.3.14.3.2.26", caCertificate, cert1.SerialNumber));
        var req = gen.Generate();

        byte[] x = req.GetEncoded();
        HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create("http://ocsp.catcert.cat/");

        // Send the request to the server     
        httpReq.Method = "POST";
        httpReq.ContentType = "application/ocsp-request";
        httpReq.ContentLength = x.Length;

        Stream stream = httpReq.GetRequestStream();
        stream.Write(x, 0, x.Length);
        stream.Close();

        OcspResp resp;
        using (HttpWebResponse httpResp = (HttpWebResponse)httpReq.GetResponse())
        {
          // Read the response from the server

          Stream s = httpResp.GetResponseStream();

          BufferedStream bs = new BufferedStream(s);

          resp = new OcspResp(bs);
        }

        if (resp.Status == 0)
        {

          var bok = (BasicOcspResp)resp.GetResponseObject();

          // Same verification rule as the proxy variant: an unverifiable response leads to
          // Invalid.
          var map = VerificarFirmaOcsp(bok, caCertificate) ? bok.Responses : new SingleResp[0];

          var target = new CertificateID("1.3.14.3.2.26", caCertificate, cert1.SerialNumber);

          foreach (var singleResp in map)
          {
            CertificateID id2 = singleResp.GetCertID();

            if (target.Equals(id2))
            {
              Object status = singleResp.GetCertStatus();

              // Unlike the resource-based variant, this one never consults NotAfter.
              if (status == CertificateStatus.Good)
              {
                respMsg = "Validación OCSP (http://ocsp.catcert.cat/): El certificado es válido";
                return OCSPStatus.Good;
              }
              else if (status is RevokedStatus)
              {
                respMsg = "Validación OCSP (http://ocsp.catcert.cat/): El certificado ha sido revocado";
                return OCSPStatus.Revoked;
              }
              else
              {
                respMsg = "Validación OCSP (http://ocsp.catcert.cat/): El estado del certificado desconocido";
                return OCSPStatus.Unknown;
              }
            }
          }

        }
        respMsg = "Error en la petición OCSP";
        return OCSPStatus.Invalid;
      }
      catch (Exception e)
      {
        throw e;
      }
    }

    


    /// <summary>
    /// Accepts a response signed directly by the issuer's key. Otherwise it tries each certificate
    /// embedded in the response and accepts one that the issuer signed, that is within its validity
    /// period, that lists the OCSP signing purpose OID in its extended key usage and whose key
    /// verifies the response. An exception while checking a candidate only skips that candidate; no
    /// embedded certificates, or none passing, gives false.
    /// </summary>
    private static bool VerificarFirmaOcsp(BasicOcspResp resp, Org.BouncyCastle.X509.X509Certificate issuer)
    {
      try
      {
        // An exception here is swallowed, so the path through embedded responder certificates can
        // still be tried.
        if (resp.Verify(issuer.GetPublicKey()))
        {
          return true;
        }
      }
      catch (Exception) { }

      Org.BouncyCastle.X509.X509Certificate[] certs = resp.GetCerts();
      if (certs == null)
      {
        return false;
      }
      foreach (Org.BouncyCastle.X509.X509Certificate responder in certs)
      {
        try
        {
          // Verify and CheckValidity throw on failure rather than returning false, so a failing
          // candidate lands in the empty catch.
          responder.Verify(issuer.GetPublicKey());
          responder.CheckValidity();
          var eku = responder.GetExtendedKeyUsage();
          // A responder with no extended key usage extension is skipped.
          if (eku == null)
          {
            continue;
          }
          bool ocspSigning = false;
          foreach (var oid in eku)
          {
            if (oid.ToString() == "1.3.6.1.5.5.7.3.9")
            {
              ocspSigning = true;
            }
          }
          if (ocspSigning && resp.Verify(responder.GetPublicKey()))
          {
            return true;
          }
        }
        catch (Exception) { }
      }
      return false;
    }

    /// <summary>
    /// Compares the ATR bytes of a reader state with fixed values. A failed comparison on the
    /// leading bytes returns 0, a failed one on atr19 or atr20 returns -1, and 1 means every
    /// comparison passed. Comparisons masked with 0x00 always pass, so those positions accept any
    /// byte.
    /// </summary>
    private static int checkCard(ReaderState state)
    {
      if ((state.atr1 & 0xff) != 0x3b) { return 0; }
      if ((state.atr2 & 0xff) != 0x7f) { return 0; }
      if ((state.atr3 & 0x00) != 0x00) { return 0; }
      if ((state.atr4 & 0xff) != 0x00) { return 0; }
      if ((state.atr5 & 0xff) != 0x00) { return 0; }
      if ((state.atr6 & 0xff) != 0x00) { return 0; }
      if ((state.atr7 & 0xff) != 0x6a) { return 0; }
      if ((state.atr8 & 0xff) != 0x44) { return 0; }
      if ((state.atr9 & 0xff) != 0x4e) { return 0; }
      if ((state.atr10 & 0xff) != 0x49) { return 0; }
      if ((state.atr11 & 0xff) != 0x65) { return 0; }
      if ((state.atr12 & 0x00) != 0x00) { return 0; }
      if ((state.atr13 & 0x00) != 0x00) { return 0; }
      if ((state.atr14 & 0x00) != 0x00) { return 0; }
      if ((state.atr15 & 0x00) != 0x00) { return 0; }
      if ((state.atr16 & 0x00) != 0x00) { return 0; }
      if ((state.atr17 & 0x00) != 0x00) { return 0; }
      if ((state.atr18 & 0x00) != 0x00) { return 0; }
      if ((state.atr19 & 0xff) != 0x90) { return -1; }
      if ((state.atr20 & 0xff) != 0x00) { return -1; }

      return 1;

    }

    

    /// <summary>
    /// Same comparisons as checkCard; ConectarTarjetaDNIe treats only a result of 1 as an accepted
    /// card.
    /// </summary>
    private static int checkDNIeCard(ReaderState state)
    {
      if ((state.atr1 & 0xff) != 0x3b) { return 0; }
      if ((state.atr2 & 0xff) != 0x7f) { return 0; }
      if ((state.atr3 & 0x00) != 0x00) { return 0; }
      if ((state.atr4 & 0xff) != 0x00) { return 0; }
      if ((state.atr5 & 0xff) != 0x00) { return 0; }
      if ((state.atr6 & 0xff) != 0x00) { return 0; }
      if ((state.atr7 & 0xff) != 0x6a) { return 0; }
      if ((state.atr8 & 0xff) != 0x44) { return 0; }
      if ((state.atr9 & 0xff) != 0x4e) { return 0; }
      if ((state.atr10 & 0xff) != 0x49) { return 0; }
      if ((state.atr11 & 0xff) != 0x65) { return 0; }
      if ((state.atr12 & 0x00) != 0x00) { return 0; }
      if ((state.atr13 & 0x00) != 0x00) { return 0; }
      if ((state.atr14 & 0x00) != 0x00) { return 0; }
      if ((state.atr15 & 0x00) != 0x00) { return 0; }
      if ((state.atr16 & 0x00) != 0x00) { return 0; }
      if ((state.atr17 & 0x00) != 0x00) { return 0; }
      if ((state.atr18 & 0x00) != 0x00) { return 0; }
      if ((state.atr19 & 0xff) != 0x90) { return -1; }
      if ((state.atr20 & 0xff) != 0x00) { return -1; }

      return 1;

    }
  }
}
