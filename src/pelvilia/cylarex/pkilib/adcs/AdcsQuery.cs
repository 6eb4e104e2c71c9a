using System;
using System.Collections.Generic;

namespace pelvilia.cylarex.pkilib.adcs
{
    public static class AdcsTypes
    {
        public enum ColumnType { Int, Date, Binary, String }
    }

    /// <summary>A filter on a CA database column.</summary>
    public class AdcsDbRestriction
    {
    }

    /// <summary>One row of a CA database view.</summary>
    public class AdcsDbRow
    {
        public class AdcsDbColumn
        {
            public string Name { get; set; }
            public AdcsTypes.ColumnType Type { get; set; }
            public string Value { get; set; }
        }

        public List<AdcsDbColumn> Columns { get; } = new List<AdcsDbColumn>();
    }

    /// <summary>A query on a CA's database through the CA's view interface.</summary>
    public class AdcsQuery
    {
        public AdcsQuery(string config) { }
        public uint PageSize { get; set; }
        public bool IncludeFilterProperties { get; set; }
        public bool ExcludeDefaultProperties { get; set; }
        public void SetTable(string table) => throw new NotImplementedException();
        public void ClearRestrictions() => throw new NotImplementedException();
        public void AddRestrictions(IEnumerable<string> filters) => throw new NotImplementedException();
        public void ClearProperties() => throw new NotImplementedException();
        public void AddProperties(IEnumerable<string> columns) => throw new NotImplementedException();
        public void OpenQuery() => throw new NotImplementedException();
        public IEnumerable<AdcsDbRow> GetAllRows() => throw new NotImplementedException();
        public long GetLastRow() => throw new NotImplementedException();
    }
}
