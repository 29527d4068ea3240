// The start: a short program that does the host's part for one small connector over an
// in-memory list of persons and departments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ALNEVIO.RSProduction.Framework;
using ALNEVIO.RSProduction.Framework.Data.Model;
using Component;
using DataRepositoryShared.Data;
using Library.Data;
using Library.Data.Definition;
using Library.Data.Interfaces;
using Library.DataProxy;
using Library.DataProxy.Helpers;

namespace Example
{
    /// <summary>
    /// Its public properties are what the connector publishes as field definitions; Host.FieldId
    /// and the tests look up Id, Name, Note and Floor by these names, so renaming one breaks those
    /// lookups.
    /// </summary>
    [Guid("0fd5c858-4cfb-43f0-9b62-37c661bb1d9b")]
    public class Department
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// An int; one test overrides it as a value field typed as int and expects the stored 2 to
        /// come back on a saved Department.
        /// </summary>
        public int Floor { get; set; }
    }

    /// <summary>
    /// Mapped onto the host's Employee type by Host.UserRecords rather than imported directly.
    /// </summary>
    [Guid("3d497220-0949-45d5-8176-5d0ea50d0e06")]
    public class Person
    {
        /// <summary>
        /// Nullable: the "no id" person in Main has none, and the tests expect such a person to be
        /// left out of converted data.
        /// </summary>
        public Guid? Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A plain Guid, while the host stores the department as a reference list; the export
        /// script in Host.UserRecords takes value[0] to set it back.
        /// </summary>
        public Guid DepartmentId { get; set; }
    }

    /// <summary>A connector over an in-memory list, as a connector's author would write one.</summary>
    public class ExampleConnector : RSIntegrationManager
    {
        /// <summary>
        /// The source data; GetAllItemsOfType reads it on each call, so an object changed after
        /// setup, as alice is in Main, is seen by later calls.
        /// </summary>
        public List<object> Items = new List<object>();
        /// <summary>
        /// Collects every object handed to SaveObjects, in order and across calls; nothing clears
        /// it, so the tests read it after a single SaveDataItems.
        /// </summary>
        public List<object> Saved = new List<object>();

        /// <summary>
        /// A fixed id; the tests expect it as the Source of published definition records and in
        /// their SourceComponent fields.
        /// </summary>
        public override Guid ComponentId { get { return new Guid("2cbd1a72-ed9c-423f-b2f8-08284620090f"); } }
        public override string ComponentCaption { get { return "Example connector"; } }
        public override string ComponentDescription { get { return "Persons and departments from an in-memory list"; } }

        /// <summary>
        /// The only setting. Once it is passed to InitializeComponent, GetSettingsValue("Source")
        /// gives "in-memory list", and an unknown name gives "" in the tests.
        /// </summary>
        public override List<ComponentSetting> GetDefaultComponentSettings()
        {
            return new List<ComponentSetting> { new ComponentSetting { SettingName = "Source", Value = "in-memory list" } };
        }

        /// <summary>
        /// The copy shares this same Items list object, so items added through either connector are
        /// seen by both, while Saved starts out empty in the copy.
        /// </summary>
        public override IComponent Clone()
        {
            return new ExampleConnector { Items = Items };
        }

        /// <summary>
        /// The types whose public properties are published as definitions, Person first.
        /// </summary>
        public override List<Type> GetAllTypes()
        {
            return new List<Type> { typeof(Person), typeof(Department) };
        }

        /// <summary>
        /// Matches on the runtime type's Guid from DataTypeConverter.GetGuid, the same derivation
        /// as the published type ids. With Main's items and only Person's Guid asked for, the
        /// result is the three persons in list order, without sales; an empty TypeGuids gives an
        /// empty list.
        /// </summary>
        public override List<object> GetAllItemsOfType(List<Guid> TypeGuids)
        {
            return Items.Where(x => TypeGuids.Contains(DataTypeConverter.GetGuid(x.GetType()))).ToList();
        }

        /// <summary>
        /// Prints each instance as JSON, which TheExampleRunsEveryJob looks for on the console,
        /// then keeps all of them in Saved.
        /// </summary>
        public override void SaveObjects(List<object> InstancesToSave)
        {
            foreach (var instance in InstancesToSave)
                Console.WriteLine("SaveObjects received " + instance.GetType().Name + " " + new SerializeHelper().SerializeObject(instance));
            Saved.AddRange(InstancesToSave);
        }
    }

    /// <summary>The records a host keeps: its data type, and what a user sets up.</summary>
    public static class Host
    {
        // The override fields that InitializeDefinitions reads.
        public static readonly Guid AllowAsNewDataType = new Guid("a30e10dc-2d50-487b-b620-64b372153d31");
        /// <summary>
        /// Together with AllowAsNewDataType, the keys that FieldOverride writes onto a field
        /// definition record: the field type and the data type to convert to.
        /// </summary>
        public static readonly Guid ConvertToDataType = new Guid("10eb1b7b-77c6-4b57-9afe-f340bf96b05a");
        public static readonly Guid FieldType = new Guid("8539c1b4-d2bf-44f8-a0f7-bae47697eeb7");

        /// <summary>
        /// The host's own data type that persons are converted into; EmployeeName and
        /// EmployeeDepartment are its column ids.
        /// </summary>
        public static readonly Guid Employee = new Guid("5da27dbe-8869-472b-805b-2c4ea5eed666");
        public static readonly Guid EmployeeName = new Guid("720f053b-15ff-4f95-88de-b143f260bd29");
        public static readonly Guid EmployeeDepartment = new Guid("ad8593a8-4c5d-40bc-82b2-b2fae4af7123");
        /// <summary>
        /// Derived the same way as any published type id, so it names the string data type in
        /// overrides and columns.
        /// </summary>
        public static readonly Guid StringType = DataTypeConverter.GetGuid(typeof(string));

        /// <summary>
        /// Columns are keyed by their own ids; Department is a reference column and is given no
        /// DataType. Main and the tests add this type to the repository before definitions are read
        /// or data converted.
        /// </summary>
        public static DataTypeInfo EmployeeType()
        {
            var type = new DataTypeInfo { ID = Employee };
            type.Columns[EmployeeName] = new ColumnInfo { ID = EmployeeName, DataType = StringType, Caption = "Name" };
            type.Columns[EmployeeDepartment] = new ColumnInfo { ID = EmployeeDepartment, IsReference = true, Caption = "Department" };
            return type;
        }

        /// <summary>
        /// Gives one EntityData, then one FieldData per dictionary entry, all with the same type id
        /// and entity id; an empty dictionary gives the EntityData alone.
        /// </summary>
        public static List<BaseData> Record(Guid entityTypeId, Guid id, Dictionary<Guid, object> fields)
        {
            var records = new List<BaseData> { new EntityData { EntityTypeId = entityTypeId, Id = id } };
            records.AddRange(fields.Select(f => new FieldData { EntityTypeId = entityTypeId, EntityId = id, FieldDefinitionId = f.Key, DataValue = f.Value }));
            return records;
        }

        /// <summary>
        /// Reads the connector's published definitions, so Main and the tests call it only after
        /// GetAllDataItems; First throws InvalidOperationException when the type or the property
        /// name is not found.
        /// </summary>
        public static Guid FieldId(RSIntegrationManager connector, Type type, string name)
        {
            return connector.EntityDefinitions.First(x => x.EntityType == type).FieldDefinitions.First(x => x.Name == name).ID;
        }

        /// <summary>
        /// Both references are one-element Guid lists, and the entity definition is named by
        /// GetGuid(type), so a type the connector did not publish points at nothing.
        /// </summary>
        public static List<BaseData> EntityMapping(Guid id, Type type, Guid dataType, string filterScript)
        {
            return Record(IntegrationTypes.IntegrationEntityMapping, id, new Dictionary<Guid, object> {
                { IntegrationTypes.IntegrationEntityMapping_FilterScript, filterScript },
                { IntegrationTypes.IntegrationEntityMapping_ConvertToType, new List<Guid> { dataType } },
                { IntegrationTypes.IntegrationEntityMapping_IntegrationEntityDefinition, new List<Guid> { DataTypeConverter.GetGuid(type) } } });
        }

        /// <summary>
        /// Each call makes a new random id, so calling it twice adds two mappings; the scripts
        /// default to "", meaning no script.
        /// </summary>
        public static List<BaseData> FieldMapping(Guid entityMappingId, Guid fieldDefinitionId, Guid column, bool idField, string importScript = "", string exportScript = "")
        {
            return Record(IntegrationTypes.IntegrationFieldMapping, Guid.NewGuid(), new Dictionary<Guid, object> {
                { IntegrationTypes.IntegrationFieldMapping_IDField, idField },
                { IntegrationTypes.IntegrationFieldMapping_ImportScript, importScript },
                { IntegrationTypes.IntegrationFieldMapping_ExportScript, exportScript },
                { IntegrationTypes.IntegrationFieldMapping_ConvertToField, new List<Guid> { column } },
                { IntegrationTypes.IntegrationFieldMapping_IntegrationFieldDefinition, new List<Guid> { fieldDefinitionId } },
                { IntegrationTypes.IntegrationFieldMapping_IntegrationEntityMapping, new List<Guid> { entityMappingId } } });
        }

        /// <summary>
        /// Uses the field definition's own id as the record id, so once stored, the published
        /// definition record of that id gains the FieldType and ConvertToDataType fields.
        /// </summary>
        public static List<BaseData> FieldOverride(Guid fieldDefinitionId, Guid fieldType, Guid convertToDataType)
        {
            return Record(IntegrationTypes.IntegrationFieldDefinition, fieldDefinitionId, new Dictionary<Guid, object> {
                { FieldType, new List<Guid> { fieldType } },
                { ConvertToDataType, new List<Guid> { convertToDataType } } });
        }

        /// <summary>Persons mapped to Employee, departments imported as a new data type.</summary>
        public static List<BaseData> UserRecords(RSIntegrationManager connector)
        {
            // Fixed so that the field mappings below can reference it.
            var mapping = new Guid("b2b48fc0-5584-4474-a663-350e00b8a6f3");
            // Python over the bound items: "test user" is dropped, while "alice smith" and "no id"
            // pass.
            var records = EntityMapping(mapping, typeof(Person), Employee, "[p for p in items if not p.Name.startswith('test')]");
            records.AddRange(FieldMapping(mapping, FieldId(connector, typeof(Person), "Id"), Guid.Empty, true));
            // Imported through title(): "alice smith" becomes "Alice Smith".
            records.AddRange(FieldMapping(mapping, FieldId(connector, typeof(Person), "Name"), EmployeeName, false, "item.Name.title()"));
            // No import script; on export, item.DepartmentId gets the first Guid of the stored
            // reference list.
            records.AddRange(FieldMapping(mapping, FieldId(connector, typeof(Person), "DepartmentId"), EmployeeDepartment, false, "", "item.DepartmentId = value[0]"));

            // The flag is the string "True"; one test stores "yes" instead and then expects no
            // definitions at all.
            records.AddRange(Record(IntegrationTypes.IntegrationEntityDefinition, DataTypeConverter.GetGuid(typeof(Department)), new Dictionary<Guid, object> { { AllowAsNewDataType, "True" } }));
            // Id becomes the ID field and Name the caption field, both as strings; Note and Floor
            // get no override, and the tests expect no definitions for them.
            records.AddRange(FieldOverride(FieldId(connector, typeof(Department), "Id"), FieldTypes.IDField, StringType));
            records.AddRange(FieldOverride(FieldId(connector, typeof(Department), "Name"), FieldTypes.CaptionField, StringType));
            return records;
        }

        /// <summary>The stored definition records, as InitializeDefinitions takes them.</summary>
        public static List<RSEntity> Definitions(SystemManager system)
        {
            var converter = new DataConverter(system.DataModel.EmptyTypes, new SerializeHelper());
            // Entity definition records come before field definition records, each with its field
            // data.
            return converter.UnBoxItemsToList(system.DataModel.GetItems(IntegrationTypes.IntegrationEntityDefinition, true).Concat(system.DataModel.GetItems(IntegrationTypes.IntegrationFieldDefinition, true)));
        }
    }

    public static class Program
    {
        public static void Main()
        {
            // A fixed id that alice's DepartmentId points to.
            var sales = new Department { Id = new Guid("7ee64a25-2aa1-4ede-b43f-7401165741d2"), Name = "Sales", Note = "north wing", Floor = 2 };
            // Lower case, so that the title() import script shows its effect in the output.
            var alice = new Person { Id = Guid.NewGuid(), Name = "alice smith", DepartmentId = sales.Id };
            var system = new SystemManager();
            var connector = new ExampleConnector();
            // A department, a person kept by the filter, one the filter drops, and one with no id.
            connector.Items.AddRange(new object[] { sales, alice, new Person { Id = Guid.NewGuid(), Name = "test user" }, new Person { Name = "no id" } });

            // Comes before every other connector call in this method, with installation id 1.
            connector.InitializeComponent(system, connector.GetDefaultComponentSettings(), 1);
            Console.WriteLine("Setting Source: " + connector.GetSettingsValue("Source"));

            var published = connector.GetAllDataItems();
            // Stored so that the user records can add to these definition records and
            // Host.Definitions can read them back.
            system.DataModel.Store(published);
            Console.WriteLine("GetAllDataItems: " + published.OfType<EntityData>().Count() + " definition records");

            // The Employee type has to exist before definitions are read and data converted.
            system.DataRepository.DataStore.Definitions.Add(Host.EmployeeType());
            system.DataModel.Store(Host.UserRecords(connector));
            // The user records are stored first because Host.Definitions reads them back from the
            // data model.
            connector.InitializeDefinitions(Host.Definitions(system));
            var definitions = connector.GetDefinitions();
            // TheExampleRunsEveryJob expects "EntityDefinition Department, FieldDefinition Name"
            // here: the flagged type and its caption field.
            Console.WriteLine("GetDefinitions: " + string.Join(", ", definitions.Select(x => x.GetType().Name + " " + x.Caption)));

            // Run against an empty current model; the test expects 2 new entities, alice as
            // Employee and sales as Department, plus 3 fields.
            var first = connector.GetChangedDataItems(new List<RSEntity>());
            // Stored so that the next call reports only what changed against it.
            system.DataModel.Store(first);
            Console.WriteLine("GetChangedDataItems: " + first.OfType<EntityData>().Count() + " new entities, " + first.OfType<FieldData>().Count() + " fields");

            // After this rename the test expects the changed field as "\"Alice Jones\"":
            // title-cased, then JSON-encoded.
            alice.Name = "alice jones";
            foreach (var field in connector.GetChangedDataItems(new List<RSEntity>()).OfType<FieldData>())
                Console.WriteLine("GetChangedDataItems after an edit: " + field.EntityId + " " + field.DataValue);

            // Values are JSON strings, one for the mapped Employee and one for the directly
            // imported Department, each with its own ChangeGuid; the test expects both change ids
            // back.
            var edits = new List<BaseData>
            {
                new FieldData { EntityTypeId = Host.Employee, EntityId = alice.Id.Value, FieldDefinitionId = Host.EmployeeName, DataValue = "\"Alice Brown\"", ChangeGuid = Guid.NewGuid() },
                new FieldData { EntityTypeId = definitions.OfType<EntityDefinition>().Single().Id, EntityId = sales.Id, FieldDefinitionId = definitions.OfType<FieldDefinition>().Single(x => x.Caption == "Name").Id, DataValue = "\"Sales and Support\"", ChangeGuid = Guid.NewGuid() }
            };
            Console.WriteLine("SaveDataItems answered " + connector.SaveDataItems(edits).Count + " change ids");
        }
    }
}
