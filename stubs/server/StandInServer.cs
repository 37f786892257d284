// Stand-in for the two servers these machines can't reach, listening on 127.0.0.1 only:
// - the CAs' OCSP responders (http://ocsp.catcert.cat/, http://ocsp.dnie.es), reached through the
//   http_proxy setting, so requests come in proxy form (absolute URL in the request line). Each
//   answer comes from the records of the stand-in CA (stubs/pki) that the request's issuer hashes
//   name, signed with that CA's key;
// - the Portasignatures API at api_uri: a form POST with socket_id and shape is logged with the DNI
//   read from shape and answered 200; one missing either field gets 400.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;

namespace StandInServer
{
    public class Server
    {
        static readonly string[] reasons = { "unspecified", "keyCompromise", "CACompromise", "affiliationChanged",
            "superseded", "cessationOfOperation", "certificateHold", "", "removeFromCRL" };

        readonly TcpListener listener;
        readonly string pki;
        readonly string records = Environment.GetEnvironmentVariable("WELLADEX_PKI_DB")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "wellaDex-pki");

        /// <summary>Socket id and DNI of each API post taken.</summary>
        public readonly List<string[]> Received = new List<string[]>();

        public Server(int port, string pki)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.pki = pki;
        }

        public static void Main(string[] args)
        {
            var server = new Server(args.Length > 1 ? int.Parse(args[1]) : 18089, args.Length > 0 ? args[0] : "stubs/pki");
            server.Start();
            Console.WriteLine("stand-in server on {0}", server.listener.LocalEndpoint);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(_ => Handle(client));
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        void Handle(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var head = new List<byte>();
                while (!Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    if (b < 0) return;
                    head.Add((byte)b);
                }
                string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2))
                    .ToLookup(h => h[0].Trim().ToLowerInvariant(), h => h.Length > 1 ? h[1].Trim() : "");
                if (headers["expect"].Any(e => e.StartsWith("100")))
                {
                    Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                }
                // Only a body with a Content-Length is read. A chunked body, which HTTP/1.1
                // allows, is taken as empty and its bytes are left unread.
                byte[] body = new byte[int.Parse(headers["content-length"].DefaultIfEmpty("0").First())];
                for (int read = 0, n; read < body.Length; read += n)
                {
                    if ((n = stream.Read(body, read, body.Length - read)) == 0) return;
                }

                int status = 200;
                string type = "application/ocsp-response";
                byte[] answer;
                // The method and path of the request line are never looked at. An OCSP request
                // sent inside a GET URL, which RFC 6960 also allows, has no body of this type, so
                // it falls to the API branch and gets 400.
                if (headers["content-type"].Any(t => t.StartsWith("application/ocsp-request")))
                {
                    answer = Ocsp(body);
                }
                else
                {
                    status = Api(Encoding.UTF8.GetString(body)) ? 200 : 400;
                    type = "text/plain";
                    answer = Encoding.ASCII.GetBytes(status == 200 ? "OK" : "Bad Request");
                }
                Write(stream, string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n",
                    status, status == 200 ? "OK" : "Bad Request", type, answer.Length));
                stream.Write(answer, 0, answer.Length);
            }
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        bool Api(string body)
        {
            var form = new Dictionary<string, string>();
            foreach (string[] pair in body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2))
            {
                form[Unescape(pair[0])] = Unescape(pair[1]);
            }
            string socketId, shape, dni;
            try
            {
                if (!form.TryGetValue("socket_id", out socketId) || !form.TryGetValue("shape", out shape)
                    || (dni = (string)JObject.Parse(shape)["dni"]) == null)
                {
                    return false;
                }
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return false;
            }
            lock (Received)
            {
                Received.Add(new[] { socketId, dni });
            }
            Console.WriteLine("Portasignatures: socket_id={0} dni={1}", socketId, dni);
            return true;
        }

        static string Unescape(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        byte[] Ocsp(byte[] body)
        {
            CertificateID[] ids = new OcspReq(body).GetRequestList().Select(r => r.GetCertID()).ToArray();
            foreach (string folder in Directory.GetDirectories(pki).OrderBy(f => f))
            {
                X509Certificate ca = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(folder, "ca.crt")));
                if (ids.Length == 0 || !ids.All(id => id.MatchesIssuer(ca)))
                {
                    continue;
                }
                AsymmetricKeyParameter key;
                using (var reader = File.OpenText(Path.Combine(folder, "ca.key")))
                {
                    object pem = new PemReader(reader).ReadObject();
                    key = pem is AsymmetricCipherKeyPair pair ? pair.Private : (AsymmetricKeyParameter)pem;
                }
                string index = Path.Combine(records, Path.GetFileName(folder), "index.txt");
                string[][] entries = (File.Exists(index) ? File.ReadAllLines(index) : new string[0]).Select(l => l.Split('\t')).ToArray();

                var generator = new BasicOcspRespGenerator(new RespID(ca.SubjectDN));
                foreach (CertificateID id in ids)
                {
                    string[] entry = entries.FirstOrDefault(e => e.Length > 3 && new BigInteger(e[3], 16).Equals(id.SerialNumber));
                    generator.AddResponse(id, entry == null ? new UnknownStatus() : entry[0] == "R" ? Revoked(entry[2]) : CertificateStatus.Good);
                }
                Console.WriteLine("OCSP: {0} serial(s) {1} answered", Path.GetFileName(folder), string.Join(",", ids.Select(i => i.SerialNumber.ToString(16))));
                BasicOcspResp basic = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key), null, DateTime.UtcNow);
                return new OCSPRespGenerator().Generate(OcspRespStatus.Successful, basic).GetEncoded();
            }
            return new OCSPRespGenerator().Generate(OcspRespStatus.Unauthorized, null).GetEncoded();
        }

        /// <summary>openssl ca's revocation field: "yyMMddHHmmssZ[,reason]".</summary>
        static RevokedStatus Revoked(string field)
        {
            string[] parts = field.Split(',');
            DateTime date = DateTime.ParseExact(parts[0], "yyMMddHHmmss'Z'", null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
            return new RevokedStatus(date, parts.Length > 1 ? Math.Max(0, Array.IndexOf(reasons, parts[1])) : 0);
        }
    }
}
