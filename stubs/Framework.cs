// Stand-in for the host framework's system manager, log and in-memory data model (the real
// framework can't be had here). A host creates the SystemManager and fills its DataModel.
using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Scripting;
using DataRepositoryShared;
using Library.Data;
using Library.Data.Interfaces;
using Unity;

namespace ALNEVIO.RSProduction.Framework
{
    public interface ISystemManager
    {
        ILog Log { get; }
        string GetBaseDirectory();
        IUnityContainer Container { get; }
        IComponent DefaultDataManager { get; }
        DataRepository DataRepository { get; }
    }

    public class ComponentSetting
    {
        public string SettingName { get; set; }
        public string Value { get; set; }
    }

    public class SystemManager : ISystemManager
    {
        public SystemManager()
        {
            Container = new UnityContainer();
            Container.RegisterInstance<IDataModel>(DataModel);
            Container.RegisterInstance<IPythonHost>(PythonHost.Current);
        }

        public ILog Log { get; } = new ConsoleLog();
        public IUnityContainer Container { get; }
        public IComponent DefaultDataManager { get { return null; } }
        public DataRepository DataRepository { get; } = new DataRepository();
        public DataModel DataModel { get; } = new DataModel();

        public string GetBaseDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    public enum LogItemType { Event }

    public interface ILog
    {
        void Write(LogItemType type, string message, string source);
        void UnhandledException(Exception exception, string source);
        void Information(string message, string source);
    }

    public class ConsoleLog : ILog
    {
        public void Write(LogItemType type, string message, string source)
        {
            Console.WriteLine("[" + type + "] " + source + ": " + message);
        }

        public void UnhandledException(Exception exception, string source)
        {
            Console.WriteLine("[Error] " + source + ": " + exception.Message);
        }

        public void Information(string message, string source)
        {
            Console.WriteLine("[Information] " + source + ": " + message);
        }
    }
}

namespace ALNEVIO.RSProduction.Framework.Data
{
    public interface IDataModel
    {
        List<Guid> EmptyTypes { get; }
        List<RSItem> GetItems(Guid entityTypeId, bool includeFieldData);
        RSItem GetItem(Guid id);
    }

    /// <summary>Keeps the records a host stores; a later record of a field replaces the earlier one.</summary>
    public class DataModel : IDataModel
    {
        readonly Dictionary<Guid, RSItem> _items = new Dictionary<Guid, RSItem>();

        public List<Guid> EmptyTypes { get; } = new List<Guid>();

        public void Store(IEnumerable<BaseData> records)
        {
            foreach (var record in records)
            {
                var entity = record as EntityData;
                var field = record as FieldData;
                var id = entity != null ? entity.Id : field.EntityId;
                RSItem item;
                if (!_items.TryGetValue(id, out item))
                    _items[id] = item = new RSItem { Id = id };
                if (entity != null)
                    item.EntityTypeId = entity.EntityTypeId;
                else
                    item.Fields[field.FieldDefinitionId] = field;
            }
        }

        public List<RSItem> GetItems(Guid entityTypeId, bool includeFieldData)
        {
            return _items.Values.Where(x => x.EntityTypeId == entityTypeId).Select(x => includeFieldData ? x : new RSItem { Id = x.Id, EntityTypeId = x.EntityTypeId }).ToList();
        }

        public RSItem GetItem(Guid id)
        {
            RSItem item;
            return _items.TryGetValue(id, out item) ? item : null;
        }
    }
}

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>The stored form of an entity, as the data model hands it out.</summary>
    public class RSItem
    {
        public Guid Id { get; set; }
        public Guid EntityTypeId { get; set; }
        public Dictionary<Guid, FieldData> Fields { get; } = new Dictionary<Guid, FieldData>();
    }

    public class RSEntity
    {
        public Guid Id { get; set; }
        public Guid EntityTypeId { get; set; }
        public Dictionary<Guid, FieldData> FieldData { get; set; }
    }

    public static class RSEntityTypes
    {
        public static readonly Guid RSReference = new Guid("5b0e7a51-6c1d-4f0e-9a8e-2f4c7d3b9e10");
    }
}
