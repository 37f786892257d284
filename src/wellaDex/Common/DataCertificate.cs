namespace wellaDex.Common
{
    /// <summary>
    /// What fmStart reads from the chosen certificate.
    /// </summary>
    public class DataCertificate
    {
        public string Issuer { get; set; }
        public string NotAfter { get; set; }
        public string NotBefore { get; set; }
        public string Dni { get; set; }
        public string Name { get; set; }
    }
}
