/*
 * Declares the P/Invoke signatures for the CryptoAPI steps that sign a SHA-1 hash with a
 * certificate's private key: get the key's provider, create a hash object, feed it the data, sign
 * the hash, then destroy the hash and release the provider.
 */
using System;
using System.Runtime.InteropServices;

namespace braviMex.telvidex.Class
{
    /// <summary>
    /// Windows CryptoAPI calls used by ModuloCriptografico.SignSHA1withRSA.
    /// </summary>
    public static class Crypto
    {
        public const int CALG_SHA1 = 0x00008004;

        /// <summary>
        /// On success, phCryptProv holds the provider handle and pdwKeySpec holds the key's spec. A
        /// true pfCallerFreeProv means the caller owns that handle and must release it with
        /// CryptReleaseContext.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptAcquireCertificatePrivateKey(IntPtr pCert, int dwFlags, IntPtr pvReserved, ref IntPtr phCryptProv, ref int pdwKeySpec, ref bool pfCallerFreeProv);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptCreateHash(IntPtr hProv, int Algid, IntPtr hKey, int dwFlags, ref IntPtr phHash);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptHashData(IntPtr hHash, byte[] pbData, int dwDataLen, int dwFlags);

        /// <summary>
        /// With a null pbSignature, CryptSignHash only writes the size it needs to pdwSigLen. The
        /// signature it writes is little-endian, byte-reversed from the big-endian order PKCS #1
        /// uses.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CryptSignHash(IntPtr hHash, int dwKeySpec, string sDescription, int dwFlags, byte[] pbSignature, ref int pdwSigLen);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDestroyHash(IntPtr hHash);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, int dwFlags);
    }

    public enum KeySpec
    {
        AT_SIGNATURE = 2
    }
}
