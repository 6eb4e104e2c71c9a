using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CERTADMINLib;
using pelvilia.cylarex.pkilib.ca;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkilib.adcs
{
    public static class AdcsTypes
    {
        /// <summary>A column's type; the values are the CA's PROPTYPE_* codes.</summary>
        public enum ColumnType { Int = 1, Date, Binary, String }
    }

    /// <summary>A filter on a CA database column.</summary>
    public class AdcsDbRestriction
    {
        public int Column { get; set; }
        public int SeekOperator { get; set; }
        public object Value { get; set; }
    }

    /// <summary>One row of a CA database view.</summary>
    public class AdcsDbRow
    {
        public class AdcsDbColumn
        {
            public string Name { get; set; }
            public AdcsTypes.ColumnType Type { get; set; }
            public string Value { get; set; }
            public override string ToString() => Name + ": " + Value;
        }

        public List<AdcsDbColumn> Columns { get; } = new List<AdcsDbColumn>();
    }

    /// <summary>A column of the CA database schema, as the CA's view reports it.</summary>
    public class AdcsDbSchemaColumn
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public AdcsTypes.ColumnType Type { get; set; }
        public bool Indexed { get; set; }
        public int MaxLength { get; set; }
    }

    /// <summary>
    /// A query on a CA's database through the CA's view interface. Filters and columns are kept as
    /// given and checked when the query opens; no columns chosen means all of the table's.
    /// </summary>
    public class AdcsQuery
    {
        /// <summary>A table of the CA database: its CVRC_TABLE_* id and the name of its row id column.</summary>
        private class AdcsTable
        {
            public AdcsTable(int id, string rowId)
            {
                Id = id;
                RowId = rowId;
            }

            public int Id { get; }
            public string RowId { get; }
        }

        static readonly Dictionary<string, AdcsTable> tables = new Dictionary<string, AdcsTable>(StringComparer.OrdinalIgnoreCase)
        {
            ["Cert"] = new AdcsTable(0, "RequestID"),
            ["Ext"] = new AdcsTable(0x3000, "ExtensionRequestId"),
            ["Attr"] = new AdcsTable(0x4000, "AttributeRequestId"),
            ["Crl"] = new AdcsTable(0x5000, "CRLRowId"),
        };
        // CVR_SEEK_* operators
        static readonly Dictionary<string, int> ops = new Dictionary<string, int>
        {
            ["=="] = 1,
            ["<"] = 2,
            ["<="] = 4,
            [">="] = 8,
            [">"] = 0x10,
        };

        readonly string config;
        AdcsTable table = tables["Cert"];
        readonly List<string> props = new List<string>();
        readonly List<string> filters = new List<string>();
        List<AdcsDbRestriction> restrictions;
        List<int> cols;
        bool skipRowId;

        /// <summary>Fails at once when the CA's COM objects are missing or the CA is unreachable.</summary>
        public AdcsQuery(string config)
        {
            this.config = config;
            View();
        }

        public uint PageSize { get; set; }
        public bool IncludeFilterProperties { get; set; }
        public bool ExcludeDefaultProperties { get; set; }

        public void SetTable(string table) => this.table = tables[table];
        public void ClearRestrictions() => filters.Clear();
        public void AddRestrictions(IEnumerable<string> filters) => this.filters.AddRange(filters);
        public void ClearProperties() => props.Clear();
        public void AddProperties(IEnumerable<string> columns) => props.AddRange(columns);

        CCertView View()
        {
            var v = AdcsCertificateAuthority.Com(() => new CCertView());
            v.OpenConnection(config);
            v.SetTable(table.Id);
            return v;
        }

        static int Index(CCertView v, string name)
        {
            try
            {
                return v.GetColumnIndex(0, name.Trim());
            }
            catch (COMException)
            {
                throw new InvalidColumnException(name);
            }
        }

        static List<AdcsDbSchemaColumn> Schema(CCertView v)
        {
            var res = new List<AdcsDbSchemaColumn>();
            var e = v.EnumCertViewColumn(0);
            while (e.Next() >= 0)
                res.Add(new AdcsDbSchemaColumn { Name = e.GetName(), DisplayName = e.GetDisplayName(), Type = (AdcsTypes.ColumnType)e.GetType(), Indexed = e.IsIndexed() != 0, MaxLength = e.GetMaxLength() });
            return res;
        }

        /// <summary>The columns of the table, as the CA's view reports them.</summary>
        public List<AdcsDbSchemaColumn> GetSchema() => Schema(View());

        /// <summary>Parses the filters (value typed by the column) and resolves the columns.</summary>
        public void OpenQuery()
        {
            var v = View();
            var schema = Schema(v);
            // The fields are set only once every filter parsed, so a bad filter leaves them as they were.
            var parsed = new List<AdcsDbRestriction>();
            foreach (var f in filters)
                parsed.Add(ParseRestriction(v, schema, f));
            restrictions = parsed;
            int id = Index(v, table.RowId);
            var chosen = (props.Count > 0 ? props.Select(p => Index(v, p)) : Enumerable.Range(0, schema.Count)).ToList();
            skipRowId = ExcludeDefaultProperties && !chosen.Contains(id);
            // The row id comes first (paging reads it from there), then the chosen columns, then the
            // filtered ones when asked; each column once, at its first place.
            var columns = new List<int>();
            columns.Add(id);
            foreach (int c in chosen)
            {
                if (!columns.Contains(c))
                    columns.Add(c);
            }
            if (IncludeFilterProperties)
            {
                foreach (var r in restrictions)
                {
                    if (!columns.Contains(r.Column))
                        columns.Add(r.Column);
                }
            }
            cols = columns;
        }

        /// <summary>
        /// Parses one filter (a column, an operator and a value); the value is typed by the
        /// column's type in the schema.
        /// </summary>
        static AdcsDbRestriction ParseRestriction(CCertView v, List<AdcsDbSchemaColumn> schema, string filter)
        {
            var m = Regex.Match(filter, @"^([^<>=]+)(==|>=|<=|>|<)(.*)$");
            if (!m.Success)
                throw new UserArgumentException("Invalid filter '" + filter + "', use <column><op><value> with op ==, >, >=, <, <=");
            int column = Index(v, m.Groups[1].Value);
            string text = m.Groups[3].Value.Trim();
            try
            {
                var type = schema[column].Type;
                object value;
                if (type == AdcsTypes.ColumnType.Int)
                    value = int.Parse(text);
                else if (type == AdcsTypes.ColumnType.Date)
                    value = DateTime.Parse(text, CultureInfo.InvariantCulture);
                else
                    value = text;
                return new AdcsDbRestriction { Column = column, SeekOperator = ops[m.Groups[2].Value], Value = value };
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                throw new UserArgumentException("Invalid value in filter '" + filter + "': " + ex.Message);
            }
        }

        /// <summary>Opens a view of the columns (the first is the row id), sorted by the row id.</summary>
        IEnumCERTVIEWROW Open(List<int> columns, int sort, params AdcsDbRestriction[] rs)
        {
            var v = View();
            foreach (var r in rs)
            {
                object o = r.Value;
                v.SetRestriction(r.Column, r.SeekOperator, r.Column == columns[0] ? sort : 0, ref o);
            }
            v.SetResultColumnCount(columns.Count);
            columns.ForEach(v.SetResultColumn);
            return v.OpenView();
        }

        /// <summary>
        /// All rows, read in pages of PageSize: each page is a view reopened from the last row id
        /// seen, skipping the rows with that id already read (Ext and Attr hold several per id).
        /// </summary>
        public IEnumerable<AdcsDbRow> GetAllRows()
        {
            var res = new List<AdcsDbRow>();
            uint size = PageSize == 0 ? uint.MaxValue : PageSize;
            uint n;
            int last = 0;
            int seen = 0;
            do
            {
                Dbg.log.Trace("Page from row id {0}, skipping {1}", last, seen);
                var e = Open(cols, 1, restrictions.Append(new AdcsDbRestriction { Column = cols[0], SeekOperator = 8, Value = last }).ToArray());
                e.Skip(seen);
                for (n = 0; n < size && e.Next() >= 0; n++)
                {
                    var row = new AdcsDbRow();
                    var c = e.EnumCertViewColumn();
                    for (int i = 0; c.Next() >= 0; i++)
                    {
                        object o = c.GetValue(1); // CV_OUT_BASE64 for binary
                        if (i == 0)
                        {
                            seen = (int)o == last ? seen + 1 : 1;
                            last = (int)o;
                            if (skipRowId)
                                continue;
                        }
                        string value;
                        if (o is DateTime)
                            value = ((DateTime)o).ToString("o");
                        else
                            value = Convert.ToString(o, CultureInfo.InvariantCulture);
                        row.Columns.Add(new AdcsDbRow.AdcsDbColumn { Name = c.GetName(), Type = (AdcsTypes.ColumnType)c.GetType(), Value = value });
                    }
                    res.Add(row);
                }
            } while (n == size);
            return res;
        }

        /// <summary>The table's highest row id, 0 for an empty table.</summary>
        public long GetLastRow()
        {
            int id = Index(View(), table.RowId);
            var e = Open(new List<int> { id }, 2, new AdcsDbRestriction { Column = id, SeekOperator = 0x10, Value = 0 });
            if (e.Next() < 0)
                return 0;
            var c = e.EnumCertViewColumn();
            c.Next();
            return Convert.ToInt64(c.GetValue(0));
        }
    }
}
