// Stand-in for the host's data repository: the data type definitions a host has (the real
// repository can't be had here). A host adds its own definitions to DataStore.Definitions.
using System;
using System.Collections.Generic;
using DataRepositoryShared.Data;

namespace DataRepositoryShared
{
    public class DataRepository
    {
        public DataStore DataStore { get; } = new DataStore();
    }
}

namespace DataRepositoryShared.Data
{
    public class DataStore
    {
        public List<DataTypeInfo> Definitions { get; } = new List<DataTypeInfo>();

        public List<DataTypeInfo> GetCurrentDefinitions()
        {
            return Definitions;
        }
    }

    /// <summary>A host data type; Columns are keyed by their own ID.</summary>
    public class DataTypeInfo
    {
        public Guid ID { get; set; }
        public Dictionary<Guid, ColumnInfo> Columns { get; } = new Dictionary<Guid, ColumnInfo>();
    }

    public class ColumnInfo
    {
        public Guid ID { get; set; }
        public bool IsReference { get; set; }
        public Guid DataType { get; set; }
        public string Caption { get; set; }
    }
}
