/*
 * Runs a single form that picks a client certificate from the current user's store, validates it
 * and posts the holder's ID number to an API under a socket id taken from the command line. The
 * constructor parses the first argument into protocol and socket id, and the Load handler closes
 * the app if no socket id came through. Clicking the select button runs ManagerStoreCertificates,
 * which checks card type, PIN and OCSP status and, on success, calls getDataFromCert to fill
 * _DataCertificate and set hasCertificate. The send button is only shown when hasCertificate is
 * true, and its handler reads _DataCertificate.Dni and socketid to build the POST.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using wellaDex.Common;
using telvidex;
using Newtonsoft.Json;
using static telvidex.ModuloCriptografico;
using NLog;

namespace wellaDex
{
    public partial class fmStart : Form
    {
        /// <summary>
        /// Raw command-line arguments, kept so the Load handler can check that at least one was
        /// passed.
        /// </summary>
        private string[] _args;

        private static Logger logger = LogManager.GetCurrentClassLogger();

        public string dni = string.Empty;

        public string socketid = string.Empty;
        public string protocol = string.Empty;

        /// <summary>
        /// Set only by ManagerStoreCertificates; the select handler reads it to decide whether to
        /// reveal the send button.
        /// </summary>
        public bool hasCertificate = false;

        /// <summary>
        /// Replaced by getDataFromCert on every call that gets past the SERIALNUMBER check;
        /// btnSend_Click reads its Dni.
        /// </summary>
        public Common.DataCertificate _DataCertificate = new Common.DataCertificate();
         
        public Version version = Assembly.GetExecutingAssembly().GetName().Version;
        public fmStart(string[] args)
        {
            InitializeComponent();
            _args = args;

            if (args.Count() > 0)
            {
                // The argument must split into exactly two parts, e.g. "proto:abc123" gives
                // protocol "proto" and socketid "abc123"; "a:b:c" sets neither, so socketid stays
                // empty and the Load handler exits.
                var parametros = args[0].Split(':');

                if (parametros.Count() == 2)
                {
                    protocol = parametros[0];
                    socketid = parametros[1];
                }
            }
        }

      
        /// <summary>
        /// Returns true on every path, so callers read hasCertificate and lblInfo for the outcome
        /// rather than the return value.
        /// </summary>
        bool ManagerStoreCertificates()
        {
            hasCertificate = false;

            DigitalSign eSing = new DigitalSign();

            X509Store storeUSed = new X509Store("MY", StoreLocation.CurrentUser);

            // The store is closed right after the selection dialog, before the slower PIN and OCSP
            // checks.
            storeUSed.Open(OpenFlags.OpenExistingOnly);

            var col = storeUSed
                .Certificates
                .Find(X509FindType.FindByApplicationPolicy, "1.3.6.1.5.5.7.3.2", false);


            var scl = X509Certificate2UI.SelectFromCollection(col, "Magatzem de Certificats",
                "Seleccioneu un certificat de la següent llista",
                X509SelectionFlag.SingleSelection);

            storeUSed.Close();

            X509Certificate2 cert = null;

            ResultJSON result = new ResultJSON();

            string resultJson = JsonConvert.SerializeObject(result);

            try
            {
                // An empty selection means the dialog was cancelled or the filtered collection had
                // no entries.
                if (scl.Count == 0)
                {
                    result.result = false;
                    result.message = "No s'ha seleccionat cap certificat";
                }
                else
                {

                    cert = scl[0];

                    eSing.certificado = cert;

                    var typeAuth = ModuloCriptografico.getCertificateType(cert);

                    if (typeAuth == CERTIFICATES_AUTHORIZATED.ACCV ||
                        typeAuth == CERTIFICATES_AUTHORIZATED.TCAT)
                    {
                        try
                        {
                            // result.result is set true only in this branch, so other certificate
                            // types reach the OCSP check only if ResultJSON starts with result
                            // true.
                            result.result = true;

                            Autenticacion dr = new Autenticacion();

                            if (!dr.CheckPIN(cert))
                            {
                                MessageBox.Show("Error al verficar la tarja", "Verificant Tarja",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                                result.result = false;
                                result.message = "Error al verficar la tarja";
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message,
                                    "Verificant Tarja", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            
                            result.result = false;
                            result.message = ex.Message;
                        }
                    }


                    // The unknown-type message appears only when nothing above marked the result
                    // as successful.
                    if (typeAuth == CERTIFICATES_AUTHORIZATED.UNKNOWN &&
                        !result.result)
                    {
                        MessageBox.Show("Certificat Desconegut", "Validació de certificat",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    if (result.result)
                    {
                        OCSPStatus resultOCSP = eSing.ValidacionCertificadoOCSP(cert);

                        // Reset before the switch so that only an OCSP Good status followed by
                        // passing getDataFromCert leaves hasCertificate true.
                        hasCertificate = false;
                        switch (resultOCSP)
                        {
                            case OCSPStatus.Good:
                                result = getDataFromCert(eSing, cert, dni);

                                hasCertificate = result.result;
                                break;
                            case OCSPStatus.Revoked:
                                MessageBox.Show("Certificat Revocat", "Validació de certificat",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                                result.result = false;
                                result.message = "Certificat Revocat";

                                break;
                            case OCSPStatus.Unknown:
                                MessageBox.Show("Certificat Desconegut. No s'ha pogut validar amb OCSP.",
                                    "Validació de certificat", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                result.result = false;
                                result.message = "Certificat Desconegut.";

                                break;
                            case OCSPStatus.Invalid:
                                MessageBox.Show("Certificat Invàlid", "Validació de certificat",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                                result.result = false;
                                result.message = "Certificat Invàlid";

                                break;
                        }
                    }

                    // The message is written even on failure, but the select handler keeps lblInfo
                    // hidden unless hasCertificate is true, so a red failure text is not shown
                    // there.
                    lblInfo.Text = result.message;

                    if (hasCertificate) {
                        lblInfo.ForeColor = Color.Blue;
                    } else { 
                        lblInfo.ForeColor = Color.Red;
                    }
                } 
            }
            catch (System.Exception e)
            {
                MessageBox.Show("S'ha produït un error en llegir el certificat. Consulteu amb l'administrador.",
                    "Error en llegir certificat", MessageBoxButtons.OK, MessageBoxIcon.Error);
                result.result = false;
                result.message = e.Message;
            } 

            return true;
        }
        Common.ResultJSON getDataFromCert(DigitalSign eSign, X509Certificate2 cert, string dni)
        {
            var typeAuth = ModuloCriptografico.getCertificateType(cert);
            Common.ResultJSON result = new Common.ResultJSON();

            eSign.certificado = cert;

            Dictionary<string, string> subDictionary =
                new Dictionary<string, string>();

            // Fields ahead of SERIALNUMBER in the subject are dropped, because parsing starts at
            // this position.
            var posSN = cert.Subject.IndexOf("SERIALNUMBER");

            if (posSN == -1)
            {
                MessageBox.Show("Certificat no Vàlid. No s'ha trobat NIF", "Certificat no vàlid",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                result.result = false;
                result.message = "Certificat no Vàlid. No s'ha trobat NIF";
                return result;
            }

            // Each comma-separated "KEY=value" pair becomes a dictionary entry with an
            // upper-cased, trimmed key and an untrimmed value; a later duplicate key overwrites an
            // earlier one, and a pair without '=' is skipped.
            foreach (string keyValue in cert.SubjectName.Name.Substring(posSN).Split(','))
            {
                string[] arrayValue = keyValue.Split('=');

                if (arrayValue.Length > 1)
                    subDictionary[arrayValue[0].ToUpper().Trim()] = arrayValue[1];
            }


            Dictionary<string, string> subIssuerDictionary =
                new Dictionary<string, string>();

            foreach (string keyValue in cert.Issuer.Split(','))
            {
                string[] arrayValue = keyValue.Split('=');

                if (arrayValue.Length > 1)
                    subIssuerDictionary[arrayValue[0].ToUpper().Trim()] = arrayValue[1];
            }

            string subDni =
                (subDictionary.ContainsKey("SERIALNUMBER")) ? subDictionary["SERIALNUMBER"] : "UNKNOWN";

            string subSn =
                (subDictionary.ContainsKey("SN")) ? subDictionary["SN"] : "UNKNOWN";

            // For this card type the serial number may carry a prefix before a dash, e.g.
            // "ABC-12345678Z" gives "12345678Z"; a value with no dash is used whole.
            if (typeAuth == CERTIFICATES_AUTHORIZATED.TCAT)
            {
                var array = subDictionary["SERIALNUMBER"].Split('-');

                if (array.Length == 1)
                {
                    subDni = array[0];
                }
                else
                {
                    subDni = array[1].Trim();
                }
            }

            _DataCertificate = new Common.DataCertificate()
            {
                Issuer = cert.GetNameInfo(X509NameType.SimpleName, true),
                NotAfter = cert.NotAfter.ToString(),
                NotBefore = cert.NotBefore.ToString(),
                Dni = subDni,
                Name = subSn,
            };
             

            result.result = true;
            result.dynamicObject = _DataCertificate;
            result.message = string.Format(string.Format("Dades del certificat recuperades ({0})", subDni));

            // Both date checks run, so a failing second check overwrites the message from the
            // first; the strings are parsed back with the current culture.
            if (DateTime.Now > DateTime.Parse(cert.GetExpirationDateString(), CultureInfo.CurrentCulture))
            {
                MessageBox.Show(string.Format("Certificat Expirat ({0})", cert.GetExpirationDateString()), "Certificat no vàlid",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                result.result = false;
                result.message = string.Format("Certificat Expirat ({0})", cert.GetExpirationDateString());
            }

            if (DateTime.Now < DateTime.Parse(cert.GetEffectiveDateString(), CultureInfo.CurrentCulture))
            {
                MessageBox.Show(string.Format("Certificat Vàlid a partir de ({0})", cert.GetEffectiveDateString()), "Certificat no vàlid",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                result.result = false;
                result.message = string.Format("Certificat Vàlid a partir de ({0})", cert.GetEffectiveDateString());
            }

            return result;
        }
        /// <summary>
        /// Controls are hidden first so a previous successful selection does not leave the send
        /// button visible after a failed one.
        /// </summary>
        private void btnSelCertificate_Click(object sender, EventArgs e)
        {
            hideControls();
            ManagerStoreCertificates();

            if (hasCertificate)
            {
                showControls(); 
            }
        }

        /// <summary>
        /// Clears the label text as well, so stale messages are not shown when controls reappear.
        /// </summary>
        void hideControls()
        {
            btnSend.Visible = false;
            lblInfo.Text = string.Empty;
            lblInfo.Visible = false;
        }

        void showControls()
        {
            lblInfo.Visible = true;
            btnSend.Visible = true;
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            Documento<string, DocumentoShape<string>> doc = new Documento<string, DocumentoShape<string>>(socketid, new DocumentoShape<string>(_DataCertificate.Dni));

            // Form-encoded body whose shape field is a JSON object built by string concatenation
            // with the certificate's ID number.
            string data = "socket_id="+socketid +"&" + "shape={\"dni\":\"" + _DataCertificate.Dni + "\"}";

            // Task.Run moves the async call off the UI thread, and reading Result blocks the form
            // until the POST finishes.
            var resultSend = Task.Run(async () => await ApiTools._CallApiPost(socketid, data));

            // The app closes only on a successful call; otherwise the form stays open and the user
            // can send again.
            if (resultSend.Result.StatusCode)
            {
                Application.Exit();
            }
        }

        private void fmStart_Load(object sender, EventArgs e)
        {
            // The title shows Major, Minor and Revision of the assembly version, skipping the
            // Build number.
            this.Text = string.Format("Lector Certificat Accés Portasignatures CALVITRA v{0}.{1}.{2}", version.Major, version.Minor, version.Revision);

            // Exits when no argument was given or the argument did not yield a socket id, since
            // the send step needs it.
            if (_args.Count() < 1 || string.IsNullOrWhiteSpace(socketid))
            {
                MessageBox.Show("Nombre de paràmetres rebuts erroni", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }
    }
}
