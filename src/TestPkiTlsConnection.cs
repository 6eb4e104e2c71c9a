/*
 * Opens a TLS connection to the given URI and port through NetClient and writes the
 * SecurityOptions returned by Connect. It can also save the first server certificate to a file.
 * Chain validation stays on unless the IgnoreValidation switch is set.
 */
using System;
using System.Linq;
using System.Management.Automation;
using pelvilia.cylarex.pkilib.common;
using System.IO;
using pelvilia.cylarex.pkilib.adcs;
using pelvilia.cylarex.pkilib.cert;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsDiagnostic.Test, "ZPkiTlsConnection")]
    [OutputType(typeof(NetClient.SecurityOptions))]
    [Alias("tzptls")]
    public class TestPkiTlsConnection : BasePsCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, HelpMessage = "URI to connect to")]
        public string Uri { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Port for TCP connection")]
        public uint Port { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "If set, no validation of server certificates will be performed")]
        public SwitchParameter IgnoreValidation { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Save server certificate to file")]
        public string CertFilePath { get; set; }

        protected override void ProcessRecord()
        {

            currentAction = $"Connecting to {Uri.ToString()} on port {Port}";
            NetClient cli = new NetClient(new Uri(Uri), Port);

            l.Debug($"Connecting to {Uri.ToString()} on port {Port}");
            // Validation is turned off only when IgnoreValidation is bound and true, so
            // -IgnoreValidation:$false keeps it on.
            cli.ValidateChain = (MyInvocation.BoundParameters.ContainsKey("IgnoreValidation")) ? !IgnoreValidation : true;

            Write(() =>
            {
                NetClient.SecurityOptions options = cli.Connect();
                // The file is created, replacing any existing one, before the certificate list is
                // checked, so a connection that returns no server certificates leaves an empty
                // file.
                if (!string.IsNullOrWhiteSpace(CertFilePath))
                {
                    using FileStream fs = File.Create(CertFilePath);
                    Dbg.log.Trace("File " + CertFilePath + " opened");
                    if (options.ServerCerts != null && options.ServerCerts.Count() > 0)
                    {
                        ICertificate serverCert = options.ServerCerts.First();
                        if (serverCert.XCertificate != null)
                        {
                            // Exporting as X509ContentType.Cert writes the DER encoding of only
                            // the first certificate in ServerCerts.
                            byte[] certData = serverCert.XCertificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert);
                            fs.Write(certData, 0, certData.Length);
                        }
                    }
                }
                // The options are returned whether or not a certificate was written.
                return options;
            }, false);

        }
    }
}
