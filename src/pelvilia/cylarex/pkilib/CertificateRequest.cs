namespace pelvilia.cylarex.pkilib
{
    /// <summary>
    /// A certificate request made by PkiManager.CreateCertificateRequest.
    /// </summary>
    public class CertificateRequest : ICertificateRequest
    {
        public string Subject { get; set; }
    }
}
