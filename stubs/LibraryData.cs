// Stand-in for the host framework's data records, definitions and component interfaces
// (the real framework can't be had here).
using System;
using System.Collections.Generic;
using ALNEVIO.RSProduction.Framework;
using ALNEVIO.RSProduction.Framework.Data.Model;
using Library.Data.Definition;

namespace Library.Data
{
    public class BaseData
    {
        public Guid EntityTypeId { get; set; }
        public Guid ChangeGuid { get; set; }
        public Guid Source { get; set; }
    }

    public class EntityData : BaseData
    {
        public Guid Id { get; set; }
    }

    public class FieldData : BaseData
    {
        public Guid EntityId { get; set; }
        public Guid FieldDefinitionId { get; set; }
        public Guid DataType { get; set; }
        public object DataValue { get; set; }
    }
}

namespace Library.Data.Definition
{
    public class BaseDefinition
    {
        public Guid Id { get; set; }
        public string Caption { get; set; }
        public bool Published { get; set; }
    }

    public class EntityDefinition : BaseDefinition
    {
        public Guid BaseTypeId { get; set; }
        public Guid Source { get; set; }
    }

    public class FieldDefinition : BaseDefinition
    {
        public Guid EntityTypeId { get; set; }
        public string DestinationCaption { get; set; }
        public Guid EndPointId { get; set; }
        public Guid DataTypeId { get; set; }
        public bool IsCaption { get; set; }
        public bool IsReference { get; set; }
        public bool ManyReference { get; set; }
        public bool ManyReferenceEndPoint { get; set; }
        public bool AutoGenerateField { get; set; }
        public bool AutoGenerateFieldEndPoint { get; set; }
    }
}

namespace Library.Data.Interfaces
{
    public interface IComponent
    {
        Guid ComponentId { get; }
        string ComponentCaption { get; }
        string ComponentDescription { get; }
        List<ComponentSetting> GetDefaultComponentSettings();
        IComponent Clone();
        void InitializeComponent(ISystemManager system, List<ComponentSetting> settings, long InstallationID);
    }

    /// <summary>The calls a host makes on an integration component.</summary>
    public interface IIntegrationManager : IComponent
    {
        List<BaseData> GetAllDataItems();
        List<BaseData> GetAllDataItemsOfEntityType(List<Guid> entityTypeIDs, List<Guid> valueFieldDefinitionIDs, List<Guid> referenceFieldDefinitionIDs, List<Guid> remoteReferenceFieldDefinitions);
        List<BaseData> GetChangedDataItems(List<RSEntity> CurrentModel);
        List<Guid> SaveDataItems(List<BaseData> Data);
        void InitializeDefinitions(List<RSEntity> CurrentModel);
        List<BaseDefinition> GetDefinitions();
        List<Guid> SaveDefinitionItems(List<BaseDefinition> Definitions);
        bool ReadOnlyDataManager();
    }
}
