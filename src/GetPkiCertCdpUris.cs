/*
 * Extracts the URIs returned by Crls() from an X.509 certificate. The certificate can arrive as a
 * file path, a .NET certificate, an ASN.1 object, a library certificate or raw bytes. Non-byte
 * inputs are turned into an X509Certificate2 and handled within each ProcessRecord call, whereas
 * byte input is only appended to a buffer that EndProcessing turns into a single certificate. The
 * branch is chosen by parameter-set name, so those names must match the strings tested in the
 * code.
 */
using System;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using pelvilia.cylarex.pkilib.cert;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiCertCdpUris")]
    [OutputType(typeof(Uri))]
    [Alias("gzpcdp")]
    public class GetPkiCertCdpUris : BasePsCmdlet
    {
        /// <summary>
        /// Collects Bytes input across records; it is read only in EndProcessing.
        /// </summary>
        private List<byte> pipelineBytes = new List<byte>();

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, HelpMessage = "Path to certificate file", ParameterSetName = "File")]
        public string Path { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Certificate byte array", ParameterSetName = "Bytes")]
        public byte[] Bytes { get; set; }

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, HelpMessage = ".NET X509 Certificate object", ParameterSetName = "CertObject")]
        public X509Certificate2 Cert { get; set; }

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, HelpMessage = "ASN.1 object representing an x509 certificate", ParameterSetName = "Asn")]
        public AsnObject Asn { get; set; }

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, HelpMessage = "Symevio Pkilib Certificate object", ParameterSetName = "ICertificate")]
        public ICertificate ICert { get; set; }

        protected override void ProcessRecord()
        {
            currentAction = "Get Cert CDP Uris";
            l.Trace("Running with " + ParameterSetName + " parameters");
            if (ParameterSetName == "Bytes")
            {
                // Writes nothing here; the whole buffer is parsed after the last record.
                pipelineBytes.AddRange(Bytes);
            }
            else {
                Write(() =>
                {
                    X509Certificate2 cert = null;
                    if (ParameterSetName == "File")
                    {
                        string rPath = "";
                        try
                        {
                            // A path that cannot be resolved is reported as a non-terminating
                            // InvalidArgument error and yields an empty list, so later pipeline
                            // inputs are still processed.
                            rPath = ResolvePath(Path);
                        }
                        catch (Exception e)
                        {
                            WriteError(new ErrorRecord(e, "0", ErrorCategory.InvalidArgument, this));
                            return new List<Uri>();
                        }
                        l.Debug("Loading cert file " + rPath);
                        cert = new X509Certificate2(rPath);
                    }
                    else if (ParameterSetName == "CertObject")
                    {
                        if (Cert == null) throw new ArgumentException("Certificate is null");
                        cert = Cert;
                    }
                    else if (ParameterSetName == "ICertificate")
                    {
                        if (ICert == null) throw new ArgumentException("ICertificate object is null");
                        cert = ICert.XCertificate;
                    }
                    else if (ParameterSetName == "Asn")
                    {
                        // Rejects an ASN.1 object that is null, has no data or reports zero length
                        // before the certificate constructor sees it.
                        if (Asn == null || Asn.Data == null || Asn.Length == 0) throw new ArgumentException("ASN.1 object is null or empty");
                        cert = new X509Certificate2(Asn.Data);
                    }
                    if (cert == null) this.l.Err("Error: no input");

                    return cert.Crls();
                }, true);
                l.Trace("End");
            }
        }

        protected override void EndProcessing()
        {
            base.EndProcessing();
            // Nothing is written when no bytes were collected, which covers every run that uses
            // the other parameter sets.
            if (pipelineBytes == null || pipelineBytes.Count == 0) return;
            Write(() =>
            {
                var cert = new X509Certificate2(pipelineBytes.ToArray());
                return cert.Crls();
            }, true);
        }
    }
}
