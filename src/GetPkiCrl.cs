/*
 * Loads a certificate revocation list from a file, an HTTP or LDAP URI, an ASN.1 object or raw
 * bytes, writes it to the pipeline and can save its encoded data to a file. Path, Uri and Asn
 * inputs are each parsed inside their own ProcessRecord call through QueryHelper, while bytes are
 * buffered across records and parsed once in EndProcessing. Saving goes through WriteCrlToFile,
 * which refuses to replace an existing file unless Force is set.
 */
using System;
using System.Management.Automation;
using System.IO;
using System.Collections.Generic;
using pelvilia.cylarex.pkilib.cert;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiCrl")]
    [OutputType(typeof(Crl))]
    [Alias("gzpcrl")]
    public class GetPkiCrl : AdPsCmdlet
    {
        /// <summary>
        /// The bytes from every record are appended here, so input split over several pipeline
        /// records is parsed as one CRL.
        /// </summary>
        private List<byte> pipelineBytes = new List<byte>();

        /// <summary>
        /// Holds the CRL loaded most recently, whether by ProcessRecord or by EndProcessing.
        /// </summary>
        private Crl resCrl;

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, HelpMessage = "Path to CRL file", ParameterSetName = "Path")]
        public string Path { get; set; }

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, HelpMessage = "Uri (HTTP or LDAP) where a CRL can be downloaded", ParameterSetName = "Uri")]
        public Uri Uri { get; set; }
        
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, HelpMessage = "Byte array of ASN.1 encoded data", ParameterSetName = "Bytes")]
        public byte[] Bytes { get; set; }
        
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, HelpMessage = "ASN.1 object", ParameterSetName = "Asn")]
        public AsnObject Asn { get; set; }

        [Parameter(Mandatory = false, ValueFromPipeline = false, HelpMessage = "Save CRL to file")]
        public string SaveToFile { get; set; }

        [Parameter(HelpMessage = "Overwrite CRL file if it already exists")]
        public SwitchParameter Force { get; set; }

        protected override void ProcessRecord() { 
            if (ParameterSetName == "Bytes")
            {
                pipelineBytes.AddRange(Bytes);
            }
            else
            {
                // Each case only builds the loader; nothing is read or fetched until QueryHelper
                // runs it below.
                Func<Crl> f = null;
                switch(ParameterSetName) {
                    case "Path":
                            f = () =>
                            {
                                var rPath = ResolvePath(Path);
                                var crl = new Crl(pm.GetAsnFileAsBytes(rPath));
                                return crl;
                            };
                            break;
                    case "Uri":
                            // System.Uri reports the scheme in lower case, so an upper-case HTTP
                            // scheme still passes. Schemes such as https or file are rejected with
                            // an exception thrown outside QueryHelper, which ends the command.
                            if (Uri.Scheme != "http" && Uri.Scheme != "ldap")
                                throw new ArgumentException($"URI scheme {Uri.Scheme} is not supported for CRL retrieval");
                            f = () =>
                            {
                                // HTTP URIs are downloaded from the URI alone, while LDAP
                                // retrieval is also handed this.pm.
                                if (Uri.Scheme == "http") return Crl.GetCrl(Uri);
                                else return Crl.GetCrl(Uri, this.pm);
                            };
                            break;
                    case "Asn":
                            f = () =>
                            {
                                return new Crl(Asn.Data);
                            };
                            break;
                    default:
                            Dbg.log.Err("Unknown parameter set: "+ParameterSetName);
                            return;
                }
                
                var q = new QueryHelper<Crl>();
                resCrl = q.TryFunction(f);
                WriteObject(resCrl);
                // Here the CRL is written to the pipeline before it is saved, whereas
                // EndProcessing saves first and writes afterwards.
                if(MyInvocation.BoundParameters.ContainsKey("SaveToFile")) {
                    // Force counts only when it is both bound and true, so -Force:$false does not
                    // allow an overwrite.
                    var force = MyInvocation.BoundParameters.ContainsKey("Force") && Force;
                    var file = MyInvocation.BoundParameters["SaveToFile"] as string;
                    WriteCrlToFile(resCrl, file, force);
                }
            }
        }

        protected override void EndProcessing()
        {
            base.EndProcessing();
            // Returns early when no bytes were gathered, which is the case for every other
            // parameter set.
            if(pipelineBytes == null || pipelineBytes.Count < 1) return;
            
            var q = new QueryHelper<Crl>();
            resCrl = q.TryFunction(() => {
                var crl = new Crl(pipelineBytes.ToArray());
                return crl;
            });
            if(MyInvocation.BoundParameters.ContainsKey("SaveToFile")) {
                var force = MyInvocation.BoundParameters.ContainsKey("Force") && Force;
                var file = MyInvocation.BoundParameters["SaveToFile"] as string;
                WriteCrlToFile(resCrl, file, force);
            }
            WriteObject(resCrl);
        }

        /// <summary>
        /// Resolves the target path, then writes the CRL's ASN.1 data with File.WriteAllBytes,
        /// which creates or replaces the file. An existing file with overwrite false only triggers
        /// a warning and is left untouched.
        /// </summary>
        private void WriteCrlToFile(Crl crl, string file, bool overwrite) {
            var rPath = ResolvePath(file, false);
            if (File.Exists(rPath) && !overwrite) Dbg.log.Warn($"File {rPath} exists. use -Force to overwrite.");
            else File.WriteAllBytes(rPath, crl.AsnObject.Data);
        }
    }
}
