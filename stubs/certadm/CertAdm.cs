// Stand-in for the AD CS COM interop (certadm's CCertView/CCertAdmin, certcli's CCertConfig) with
// only the members the library calls; on Windows the real interop takes its place. The CAs are
// folders $ZPKI_CERTADM_DB/<host>/<CA name>/ holding the tables Cert, Ext, Attr, Crl (.tsv: a header
// of Name:Type[:MaxLength[:i (indexed)[:Display name]]], then rows) and Roles.tsv (account, roles).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using CERTADMINLib;

namespace CERTADMINLib
{
    internal record Col(int Index, string Name, int Type, int Len, bool Indexed, string Display);

    internal static class Db
    {
        static readonly string[] types = { "", "long", "date", "binary", "string" };
        static readonly int[] lens = { 0, 4, 8, 4096, 2048 };

        /// <summary>The CAs' folders; without the database the COM classes are "not registered".</summary>
        internal static IEnumerable<string> Cas()
        {
            string d = Environment.GetEnvironmentVariable("ZPKI_CERTADM_DB");
            if (string.IsNullOrEmpty(d) || !Directory.Exists(d))
                throw new COMException("Class not registered", unchecked((int)0x80040154));
            return Directory.GetDirectories(d).SelectMany(Directory.GetDirectories);
        }

        internal static string Config(string dir) => Path.GetFileName(Path.GetDirectoryName(dir)) + "\\" + Path.GetFileName(dir);

        /// <summary>The CA's folder; a CA not held here is unreachable.</summary>
        internal static string Ca(string config) =>
            Cas().FirstOrDefault(d => Config(d).Equals(config, StringComparison.OrdinalIgnoreCase))
            ?? throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));

        internal static IEnumerable<string[]> Lines(string file) =>
            File.ReadLines(file).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t'));

        internal static (List<Col>, List<object[]>) Load(string file)
        {
            var lines = Lines(file).ToList();
            var cols = lines[0].Select((h, i) =>
            {
                var p = (h + "::::").Split(':');
                int t = Array.IndexOf(types, p[1]);
                return new Col(i, p[0], t, p[2] == "" ? lens[t] : int.Parse(p[2]), p[3] == "i", p[4] == "" ? p[0] : p[4]);
            }).ToList();
            return (cols, lines.Skip(1).Select(r => cols.Select(c => Value(c.Type, c.Index < r.Length ? r[c.Index] : "")).ToArray()).ToList());
        }

        // Binary stays base64, the CV_OUT_BASE64 form the library asks for.
        static object Value(int type, string s) => s == "" ? null : type == 1 ? int.Parse(s)
            : type == 2 ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal) : s;

        /// <summary>Orders a cell against a value; null for an empty cell.</summary>
        internal static int? Cmp(object a, object b) => a == null ? null : a is string s
            ? string.Compare(s, Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            : ((IComparable)a).CompareTo(Convert.ChangeType(b, a.GetType(), CultureInfo.InvariantCulture));
    }

    /// <summary>The CA database view (ICertView2).</summary>
    public class CCertView
    {
        string dir, table = "Cert";
        List<Col> cols;
        List<object[]> rows;
        readonly List<int> result = new List<int>();
        readonly List<(int Col, int Op, int Sort, object Val)> restr = new List<(int, int, int, object)>();

        public CCertView() => Db.Cas();
        public void OpenConnection(string strConfig) => dir = Db.Ca(strConfig);
        /// <summary>CVRC_TABLE_REQCERT 0, _EXTENSIONS 0x3000, _ATTRIBUTES 0x4000, _CRL 0x5000.</summary>
        public void SetTable(int Table) => table = new[] { "Cert", "", "", "Ext", "Attr", "Crl" }[Table >> 12];
        List<Col> Cols => cols ??= Load();
        List<object[]> Rows => Cols == null ? null : rows;
        List<Col> Load() { (cols, rows) = Db.Load(Path.Combine(dir, table + ".tsv")); return cols; }

        public int GetColumnIndex(int fResultColumn, string strColumnName) =>
            Cols.FindIndex(c => c.Name.Equals(strColumnName, StringComparison.OrdinalIgnoreCase)) is int i && i >= 0
                ? i : throw new COMException("The parameter is incorrect.", unchecked((int)0x80070057));
        public void SetResultColumnCount(int cResultColumn) => result.Clear();
        public void SetResultColumn(int ColumnIndex) => result.Add(ColumnIndex);
        public void SetRestriction(int ColumnIndex, int SeekOperator, int SortOrder, ref object pvarValue) =>
            restr.Add((ColumnIndex, SeekOperator, SortOrder, pvarValue));

        /// <summary>The rows that meet every restriction (CVR_SEEK_EQ 1, LT 2, LE 4, GE 8, GT 0x10),
        /// ordered by the first one that sorts (CVR_SORT_ASCEND 1, DESCEND 2).</summary>
        public IEnumCERTVIEWROW OpenView()
        {
            var res = Rows.Where(r => restr.All(x => Db.Cmp(r[x.Col], x.Val) is int c && (x.Op & (c < 0 ? 6 : c == 0 ? 13 : 24)) != 0));
            var s = restr.FirstOrDefault(x => x.Sort != 0);
            var by = Comparer<object>.Create((a, b) => a == null || b == null ? (a != null).CompareTo(b != null) : Db.Cmp(a, b).Value);
            if (s.Sort != 0)
                res = s.Sort == 1 ? res.OrderBy(r => r[s.Col], by) : res.OrderByDescending(r => r[s.Col], by);
            return new IEnumCERTVIEWROW(res.ToList(), result.ConvertAll(i => cols[i]));
        }

        /// <summary>The schema columns (CVRC_COLUMN_SCHEMA 0) or the result columns.</summary>
        public IEnumCERTVIEWCOLUMN EnumCertViewColumn(int fResultColumn) =>
            new IEnumCERTVIEWCOLUMN(fResultColumn == 0 ? Cols : result.ConvertAll(i => Cols[i]), null);
    }

    /// <summary>The rows of an opened view.</summary>
    public class IEnumCERTVIEWROW
    {
        readonly List<object[]> rows;
        readonly List<Col> cols;
        int i = -1;
        internal IEnumCERTVIEWROW(List<object[]> rows, List<Col> cols) => (this.rows, this.cols) = (rows, cols);
        public int Next() => ++i < rows.Count ? i : -1;
        public void Skip(int celt) => i += celt;
        public IEnumCERTVIEWCOLUMN EnumCertViewColumn() => new IEnumCERTVIEWCOLUMN(cols, rows[i]);
    }

    /// <summary>The columns of the schema or of a row, with their values.</summary>
    public class IEnumCERTVIEWCOLUMN
    {
        readonly List<Col> cols;
        readonly object[] row;
        int i = -1;
        internal IEnumCERTVIEWCOLUMN(List<Col> cols, object[] row) => (this.cols, this.row) = (cols, row);
        public int Next() => ++i < cols.Count ? i : -1;
        public string GetName() => cols[i].Name;
        public string GetDisplayName() => cols[i].Display;
        /// <summary>PROPTYPE_LONG 1, DATE 2, BINARY 3, STRING 4.</summary>
        public new int GetType() => cols[i].Type;
        public int IsIndexed() => cols[i].Indexed ? 1 : 0;
        public int GetMaxLength() => cols[i].Len;
        public object GetValue(int Flags) => row?[cols[i].Index];
    }

    /// <summary>The CA admin object (ICertAdmin2).</summary>
    public class CCertAdmin
    {
        static readonly string[] roles = { "Admin", "Officer", "Auditor", "Operator", "", "", "", "", "Read", "Enroll" };

        public CCertAdmin() => Db.Cas();

        /// <summary>The CA_ACCESS_* bits Roles.tsv gives the current account (user or DOMAIN\user).</summary>
        public int GetMyRoles(string strConfig)
        {
            string u = Environment.UserName;
            return Db.Lines(Path.Combine(Db.Ca(strConfig), "Roles.tsv")).Skip(1)
                .Where(p => p[0].Equals(u, StringComparison.OrdinalIgnoreCase) || p[0].EndsWith("\\" + u, StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p[1].Split(',')).Aggregate(0, (m, r) => m | 1 << Array.IndexOf(roles, r.Trim()));
        }

        /// <summary>Answers only for a CA held here; the one property it keeps is the CA name.</summary>
        public object GetCAProperty(string strConfig, int PropId, int PropIndex, int PropType, int Flags) =>
            Path.GetFileName(Db.Ca(strConfig));
    }
}

namespace CERTCLILib
{
    /// <summary>The CA configuration object (ICertConfig).</summary>
    public class CCertConfig
    {
        public CCertConfig() => Db.Cas();

        /// <summary>The config string of a CA on this machine (by name or FQDN), else empty.</summary>
        public string GetConfig(int Flags)
        {
            string[] me = { Environment.MachineName, Dns.GetHostEntry("").HostName };
            return Db.Cas().Select(Db.Config).FirstOrDefault(c => me.Contains(c.Remove(c.IndexOf('\\')), StringComparer.OrdinalIgnoreCase)) ?? "";
        }
    }
}
