/*
 * Reads ASN.1 data from a path, a FileInfo or a byte array, decodes it with AsnObject.Decode, and
 * writes the decoded object or, with AsText, its readable string. Files are decoded inside
 * ProcessRecord for each pipeline record, while bytes are only collected there and decoded once in
 * EndProcessing. File content is treated as Base64 text when every character fits the Base64 and
 * PEM character set, and as raw binary otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using pelvilia.cylarex.pkilib.common;
using pelvilia.cylarex.pkilib.cert;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiAsn")]
    [OutputType(typeof(AsnObject))]
    [Alias("gzpa")]
    public class GetPkiAsn : BasePsCmdlet
    {
        private byte[] data;

        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, HelpMessage = "ASN.1 file to parse", ParameterSetName = "File")]
        public FileInfo File { get; set; }

        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, HelpMessage = "Path to ASN.1 file to parse", ParameterSetName = "Path")]
        public string Path { get; set; }

        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, HelpMessage = "Byte array of ASN.1 encoded data", ParameterSetName = "Bytes")]
        public byte[] Bytes { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Return text representation of ASN.1 data instead of an object")]
        public SwitchParameter AsText { get; set; }

        protected override void ProcessRecord()
        {
            currentAction = "Read ASN.1 file";

            // Cleared for each record so that a file yielding nothing cannot reuse the previous
            // record's data.
            data = null;

            string filepath = "";
            
            if(ParameterSetName == "Path")
            {
                Dbg.log.Debug($"Loading ASN.1 from path: {Path}");
                filepath = Path;
            }
            else if(ParameterSetName == "File")
            {
                Dbg.log.Debug($"Loading ASN.1 from file: {File.Name}");
                filepath = File.FullName;
            }
            else if (ParameterSetName == "Bytes")
            {
                Dbg.log.Debug("Loading ASN.1 from byte array");
                if(Bytes == null || Bytes.Length < 1)
                {
                    Dbg.log.Err("Byte array is empty");
                    return;
                }
                // Bytes can arrive across several pipeline records, so they are appended here and
                // decoded together in EndProcessing instead of one record at a time.
                pipelineData.AddRange(Bytes);
                return;
            }
            
            if(!string.IsNullOrWhiteSpace(filepath))
            {
                try
                {
                    filepath = ResolvePath(filepath, true);
                }
                catch(Exception ex)
                {
                    // A path that ResolvePath rejects becomes a non-terminating InvalidArgument
                    // error, so later pipeline records still run.
                    WriteError(new ErrorRecord(ex, "0", ErrorCategory.InvalidArgument, this));
                    return;
                }

                bool isB64 = false;
                try
                {
                    string txt = System.IO.File.ReadAllText(filepath);
                    // The pattern accepts letters, digits, whitespace, plus, slash, equals and
                    // hyphen. PEM text with its -----BEGIN ...----- lines therefore counts as
                    // Base64, while DER bytes outside that set send the file down the binary
                    // branch. An empty file also matches and yields an empty array, which the
                    // check below rejects.
                    if (System.Text.RegularExpressions.Regex.IsMatch(txt, @"^[a-zA-Z0-9\s+/=-]*$")) isB64 = true;
                }
                catch(Exception ex)
                {
                    Dbg.log.Exception(ex, "Failed to open file");
                    return;
                }

                if(isB64)
                {
                    Dbg.log.Debug("Read base64 file data");
                    string[] lines = System.IO.File.ReadAllLines(filepath);
                    StringBuilder sb = new StringBuilder();
                    foreach(string line in lines)
                    {
                        string trimmed = line.Trim();
                        // Lines starting with a hyphen are the PEM header and footer; dropping
                        // them and joining the rest leaves only the Base64 body.
                        if (!trimmed.StartsWith("-")) sb.Append(trimmed);
                    }
                    this.data = Convert.FromBase64String(sb.ToString());
                }
                else
                {
                    Dbg.log.Debug("Read binary file data");
                    this.data = System.IO.File.ReadAllBytes(filepath);
                }
            }

            if(data == null || data.Length == 0)
            {
                Dbg.log.Err("No data was read??");
                return;
            }
            ProcessData();
        }

        List<byte> pipelineData = new List<byte>();

        protected override void EndProcessing()
        {
            base.EndProcessing();

            // Input from files was already handled in ProcessRecord, so this only does work when
            // byte input was collected.
            if (pipelineData == null || pipelineData.Count == 0) return;
            data = pipelineData.ToArray();
            ProcessData();

        }

        private void ProcessData()
        {
            Dbg.log.Debug("Decoding ASN.1 data");
            AsnObject asn = AsnObject.Decode(data);
            Dbg.log.Debug("Done decoding. Writing output");

            if (AsText) WriteObject(asn.ToReadableString());
            else WriteObject(asn);
        }
    }
}
