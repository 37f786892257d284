namespace wellaDex.Common
{
    /// <summary>
    /// Outcome of a certificate check: whether it passed, the message shown to the user and the
    /// data read from the certificate.
    /// </summary>
    public class ResultJSON
    {
        public bool result { get; set; }
        public string message { get; set; }
        public object dynamicObject { get; set; }
    }
}
