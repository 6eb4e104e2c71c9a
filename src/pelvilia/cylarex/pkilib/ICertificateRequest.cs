namespace pelvilia.cylarex.pkilib
{
    /// <summary>
    /// A certificate request as the cmdlets output it.
    /// </summary>
    public interface ICertificateRequest
    {
        string Subject { get; set; }
        /// <summary>The PKCS#10 request in PEM form.</summary>
        string Pem { get; }
    }
}
