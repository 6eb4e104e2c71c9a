/*
 * Queries an ADCS database table for a CA and writes each row as a PowerShell object. The config
 * string is resolved from the parameter, the local CA or AD, and then its shape is checked. No
 * domain is set on the PkiManager here, and an empty result goes straight to the shape check,
 * which terminates. The AdcsQuery gets its table, page size, restrictions and columns before
 * OpenQuery, and the rows are written only after the error handling.
 */
using System.Management.Automation;
using pkilib = pelvilia.cylarex.pkilib;
using pelvilia.cylarex.pkilib.adcs;
using System;
using System.Collections.Generic;
using pelvilia.cylarex.pkilib.common;
using System.Text.RegularExpressions;
using pelvilia.cylarex.pkilib;

namespace pelvilia.cylarex.pkiclient.ps.commands
{

    [Cmdlet(VerbsCommon.Get, "ZPkiDbRow")]
    [OutputType(typeof(AdcsDbRow))]
    public class GetPkiDbRow : PSCmdlet
    {
        private bool _extraVerbose = false;
        private PsLogHandler l;
        public GetPkiDbRow()
        {
            l = new PsLogHandler(this);
        }

        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        public string ConfigString { get; set; } = null;

        [Parameter(Mandatory = false, HelpMessage = "Limit results to requests matching the given filters. Valid syntax: <DbColumnName><operator><value>. Operators: [==, >, >=, <, <=]. Valid DbColumnNames are any in 'certutil -c <configstring> -schema'.")]
        public string[] Filters { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Properties to include in output. If you specify columns, the default columns are omitted. Default columns: RequestID, Request.Disposition, Request.RequesterName, CommonName, NotBefore, NotAfter, SerialNumber.")]
        public string[] Properties { get; set; }

        /// <summary>
        /// Used only for the Cert table, and only when no Properties are given.
        /// </summary>
        private static string[] defaultProperties = { "RequestID", "Request.Disposition", "Request.RequesterName", "CommonName", "NotBefore", "NotAfter", "SerialNumber" };

        [Parameter(Mandatory = false, HelpMessage = "Debug output")]
        public SwitchParameter ExtraVerbose
        {
            get { return _extraVerbose; }
            set { _extraVerbose = value; }
        }

        [Parameter(Mandatory = false, HelpMessage = "Maximum number of rows to fetch at a time. Default 50 000")]
        public int PageSize { get; set; } = 100000;

        [Parameter(Mandatory = false,
            HelpMessage = "Database table to query. 'Cert', 'Ext', 'Attr', and 'Crl' are valid values.")]
        [ValidateSet("Cert", "Ext", "Attr", "Crl")]
        public string Table { get; set; } = "Cert";

        protected override void BeginProcessing()
        {
            Dbg.log = l;
            if (ExtraVerbose)
                l.Level = pkilib.common.LogLevel.trace;
            base.BeginProcessing();
        }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            pkilib.PkiManager pm = pkilib.PkiManager.GetManager();
            string cs = ConfigString;
            if (string.IsNullOrWhiteSpace(cs))
            {
                cs = pm.GetLocalAdcsConfigString();
            }
            if (string.IsNullOrWhiteSpace(cs))
                cs = pm.GetAdcsConfigString();
            // Warns with the automatically found string. If neither lookup found one, the message
            // ends empty and the check below terminates.
            if (string.IsNullOrWhiteSpace(ConfigString))
                l.Warn("No Config string supplied. Connecting to " + cs);
            if (string.IsNullOrEmpty(cs) || !Regex.IsMatch(cs, @"^[a-zA-Z0-9]+[a-zA-Z0-9\-_.]+\\[a-zA-Z0-9 .\-_]+$"))
            {
                l.ErrArgumentTerminate("Config String invalid: " + cs);
            }
            l.Debug("Connecting to " + cs);
            AdcsQuery q = new AdcsQuery(cs);
            q.SetTable(Table);
            q.PageSize = (uint)PageSize;

            // Given filters replace any restrictions the query already holds. Each one is handed
            // to AdcsQuery in the column-operator-value form the help text shows, e.g.
            // 'RequestID>=100'.
            if (Filters != null)
            {
                q.ClearRestrictions();
                q.AddRestrictions(Filters);
            }
            // Given properties replace the column list. Without them, only the Cert table gets
            // defaultProperties, which are added to whatever the query already holds.
            if (Properties != null)
            {
                q.ClearProperties();
                q.AddProperties(Properties);
            }
            else if (Table == "Cert")
                q.AddProperties(defaultProperties);
            IEnumerable<AdcsDbRow> rows = null;
            try
            {
                q.IncludeFilterProperties = true;
                q.ExcludeDefaultProperties = false;
                // All settings are made before OpenQuery, and GetAllRows is called only after the
                // query is open.
                q.OpenQuery();
                rows = q.GetAllRows();
            }
            catch (UserArgumentException ex)
            {
                l.ErrArgumentTerminate(ex.Message);
            }
            catch (InvalidColumnException ex)
            {
                l.Err("Invalid column: " + ex.Message);
            }
            catch (Exception ex)
            { l.Exception(ex, "Query failed: " + ex.Message); }
            if (rows != null)
            {
                // Each row is converted with ToPsObject before it is written, giving one pipeline
                // object per row.
                foreach (AdcsDbRow row in rows)
                {
                    WriteObject(row.ToPsObject());
                }
            }
        }
    }
}
