/*
 * xUnit tests that do the host's part against ExampleConnector and the example's Host helpers.
 * Each test builds a connector over chosen items, stores its published definition records and adds
 * the Employee type, often stores the user's mapping and override records, then calls the
 * connector as a host would. They check the records it returns, the change ids it answers and the
 * objects it hands to SaveObjects. Order matters throughout: InitializeComponent and then
 * GetAllDataItems must run before Host.FieldId can find a property, and user records must be
 * stored before definitions are read or data converted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALNEVIO.RSProduction.Framework;
using ALNEVIO.RSProduction.Framework.Data.Model;
using Component;
using Example;
using Library.Data;
using Library.Data.Definition;
using Library.DataProxy.Helpers;
using Xunit;

// Some tests read the console, where the log writes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Each test does the host's part through the example's connector and the stand-ins.</summary>
    public class ConnectorTests
    {
        /// <summary>
        /// xUnit builds a fresh instance of the class for each test, so each test starts with an
        /// empty data model and with sales and alice unchanged.
        /// </summary>
        readonly SystemManager system = new SystemManager();
        /// <summary>
        /// A random id for each test, unlike the fixed id in Main; DepartmentType does not depend
        /// on it.
        /// </summary>
        readonly Department sales = new Department { Id = Guid.NewGuid(), Name = "Sales", Note = "north wing", Floor = 2 };
        /// <summary>
        /// No DepartmentId here; the tests that need one set it before the connector reads alice.
        /// </summary>
        readonly Person alice = new Person { Id = Guid.NewGuid(), Name = "alice smith" };

        /// <summary>
        /// Static and taking the system as a parameter, so that one test can build a second,
        /// independent connector. The published records are stored so that later overrides and
        /// mappings are added to them in the same data model.
        /// </summary>
        static ExampleConnector Start(SystemManager system, params object[] items)
        {
            var connector = new ExampleConnector();
            connector.Items.AddRange(items);
            connector.InitializeComponent(system, connector.GetDefaultComponentSettings(), 1);
            system.DataModel.Store(connector.GetAllDataItems());
            system.DataRepository.DataStore.Definitions.Add(Host.EmployeeType());
            return connector;
        }

        /// <summary>The example's persons and departments, with the user's records stored.</summary>
        ExampleConnector StartWithUserRecords()
        {
            // Set before anything reads alice, so the converted Employee refers to sales.
            alice.DepartmentId = sales.Id;
            // The same four items as Main: a department, a kept person, one the filter drops and
            // one without an id.
            var connector = Start(system, sales, alice, new Person { Id = Guid.NewGuid(), Name = "test user" }, new Person { Name = "no id" });
            system.DataModel.Store(Host.UserRecords(connector));
            return connector;
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter while the action runs and restores it in finally,
        /// so an action that throws still leaves the console as it was.
        /// </summary>
        static string ConsoleOutput(Action action)
        {
            var output = new StringWriter();
            var before = Console.Out;
            Console.SetOut(output);
            try { action(); } finally { Console.SetOut(before); }
            return output.ToString();
        }

        /// <summary>
        /// The host type id the tests expect for Department imported directly: the name-based Guid
        /// of "Department" under the Guid of the Department type.
        /// </summary>
        static Guid DepartmentType
        {
            get { return DataTypeConverter.ConvertStringToGuidWithGuidType("Department", DataTypeConverter.GetGuid(typeof(Department))); }
        }

        [Fact]
        public void TheExampleRunsEveryJob()
        {
            var output = ConsoleOutput(Program.Main);
            Assert.Contains("GetDefinitions: EntityDefinition Department, FieldDefinition Name", output);
            // Three fields: Employee's name and department, plus Department's caption field Name;
            // the ID fields add none.
            Assert.Contains("GetChangedDataItems: 2 new entities, 3 fields", output);
            Assert.Contains("\"Alice Jones\"", output);
            // The department edit comes back as a Department object, not through the mapping.
            Assert.Contains("SaveObjects received Department", output);
            Assert.Contains("SaveDataItems answered 2 change ids", output);
        }

        [Fact]
        public void SettingsGiveTheirValueOrEmpty()
        {
            var connector = Start(system);
            Assert.Equal("in-memory list", connector.GetSettingsValue("Source"));
            Assert.Equal("", connector.GetSettingsValue("Missing"));
        }

        [Fact]
        public void GetAllDataItemsPublishesTypesAndPropertiesWithStableIds()
        {
            var connector = Start(system);
            var records = connector.GetAllDataItems();
            var person = DataTypeConverter.GetGuid(typeof(Person));
            var name = Host.FieldId(connector, typeof(Person), "Name");

            // The type record's id is GetGuid(typeof(Person)), and its Source is the connector's
            // id.
            Assert.Contains(records.OfType<EntityData>(), x => x.Id == person && x.EntityTypeId == IntegrationTypes.IntegrationEntityDefinition && x.Source == connector.ComponentId);
            // Field definitions are published as EntityData records of their own, not as fields of
            // the type record.
            Assert.Contains(records.OfType<EntityData>(), x => x.Id == name && x.EntityTypeId == IntegrationTypes.IntegrationFieldDefinition);
            var typeFields = records.OfType<FieldData>().Where(x => x.EntityId == person).ToDictionary(x => x.FieldDefinitionId, x => x.DataValue);
            Assert.Equal("Person", typeFields[IntegrationTypes.IntegrationEntityDefinition_Name]);
            // Reference-shaped values are one-element Guid lists.
            Assert.Equal(new List<Guid> { connector.ComponentId }, typeFields[IntegrationTypes.IntegrationEntityDefinition_SourceComponent]);
            Assert.Contains(name, (List<Guid>)typeFields[IntegrationTypes.IntegrationEntityDefinition_IntegrationFields]);
            var fieldFields = records.OfType<FieldData>().Where(x => x.EntityId == name).ToDictionary(x => x.FieldDefinitionId, x => x.DataValue);
            Assert.Equal("Name", fieldFields[IntegrationTypes.IntegrationFieldDefinition_Name]);
            // The data type is stored as the short type name, "String" for a string property.
            Assert.Equal("String", fieldFields[IntegrationTypes.IntegrationFieldDefinition_DataType]);
            Assert.Equal(new List<Guid> { person }, fieldFields[IntegrationTypes.IntegrationFieldDefinition_IntegrationEntity]);
            Assert.Equal(new List<Guid> { connector.ComponentId }, fieldFields[IntegrationTypes.IntegrationFieldDefinition_SourceComponent]);

            // A second connector on a second SystemManager publishes the same ids in the same
            // order, so the ids depend only on the types and properties.
            Assert.Equal(records.OfType<EntityData>().Select(x => x.Id), Start(new SystemManager()).GetAllDataItems().OfType<EntityData>().Select(x => x.Id));
        }

        [Fact]
        public void GetDefinitionsGivesTheFlaggedTypeWithItsOverridesAndNotForANonBoolean()
        {
            var connector = StartWithUserRecords();
            // Note becomes a many-to-many reference; Department's Id and Name overrides come from
            // the user records.
            system.DataModel.Store(Host.FieldOverride(Host.FieldId(connector, typeof(Department), "Note"), FieldTypes.ManyToManyReference, Host.StringType));
            connector.InitializeDefinitions(Host.Definitions(system));
            var definitions = connector.GetDefinitions();

            Assert.Equal(DepartmentType, Assert.Single(definitions.OfType<EntityDefinition>()).Id);
            var fields = definitions.OfType<FieldDefinition>().ToDictionary(x => x.Caption);
            Assert.Equal(new[] { "Name", "Note" }, fields.Keys.OrderBy(x => x)); // no id field, no field without overrides
            Assert.True(fields["Name"].IsCaption);
            Assert.False(fields["Name"].IsReference);
            Assert.Equal(Host.StringType, fields["Name"].DataTypeId);
            Assert.True(fields["Note"].IsReference && fields["Note"].ManyReference && fields["Note"].ManyReferenceEndPoint);

            // Same record id and same key, so in the data model "yes" replaces the earlier "True";
            // the test then expects no definitions at all.
            system.DataModel.Store(Host.Record(IntegrationTypes.IntegrationEntityDefinition, DataTypeConverter.GetGuid(typeof(Department)), new Dictionary<Guid, object> { { Host.AllowAsNewDataType, "yes" } }));
            connector.GetAllDataItems();
            connector.InitializeDefinitions(Host.Definitions(system));
            Assert.Empty(connector.GetDefinitions());
        }

        [Fact]
        public void GetConfigurationBuildsTheStoredMappingsAndDropsOneToAnUnknownDefinition()
        {
            var connector = StartWithUserRecords();
            // A mapping to string, a type the connector does not publish; Assert.Single expects it
            // to be dropped.
            system.DataModel.Store(Host.EntityMapping(Guid.NewGuid(), typeof(string), Host.Employee, ""));

            var mapping = Assert.Single(connector.GetConfiguration());
            Assert.Equal(typeof(Person), mapping.EntityDefinition.EntityType);
            Assert.Equal(Host.Employee, mapping.MappedEntityGuid);
            Assert.StartsWith("[p for p in items", mapping.FilterScript);
            // The ID field is known by its flag; it has no column.
            Assert.Equal("Id", mapping.FieldMappings.Single(x => x.IDField).FieldDefinition.Name);
            var name = mapping.FieldMappings.Single(x => x.MappedFieldGuid == Host.EmployeeName);
            Assert.Equal("Name", name.FieldDefinition.Name);
            Assert.Equal("item.Name.title()", name.ImportScript);
            Assert.Equal("item.DepartmentId = value[0]", mapping.FieldMappings.Single(x => x.MappedFieldGuid == Host.EmployeeDepartment).ExportScript);
        }

        [Fact]
        public void GetAllDataConvertsTheMappedObjectsThroughTheScripts()
        {
            var connector = StartWithUserRecords();
            var data = connector.GetAllData(new List<RSEntity>());

            // the filter drops "test user", and the person without an id is left out
            Assert.Equal(alice.Id, Assert.Single(data.OfType<EntityData>(), x => x.EntityTypeId == Host.Employee).Id);
            var fields = data.OfType<FieldData>().Where(x => x.EntityId == alice.Id).ToDictionary(x => x.FieldDefinitionId);
            // The title-cased name as a JSON string.
            Assert.Equal("\"Alice Smith\"", fields[Host.EmployeeName].DataValue);
            // The reference value is a one-element list of the department's id, with RSReference
            // as its data type.
            Assert.Equal(new List<Guid> { sales.Id }, fields[Host.EmployeeDepartment].DataValue);
            Assert.Equal(RSEntityTypes.RSReference, fields[Host.EmployeeDepartment].DataType);
            // alice's source id maps to a host id that is the same Guid here.
            Assert.Equal(alice.Id, connector.TranslatedIDs[alice.Id.Value]);
        }

        [Fact]
        public void AnImportOrFilterScriptThatRaisesIsLoggedAndTheOtherFieldsComeThrough()
        {
            alice.DepartmentId = sales.Id;
            var connector = Start(system, alice);
            var mapping = Guid.NewGuid();
            system.DataModel.Store(Host.EntityMapping(mapping, typeof(Person), Host.Employee, ""));
            system.DataModel.Store(Host.FieldMapping(mapping, Host.FieldId(connector, typeof(Person), "Id"), Guid.Empty, true));
            // Calls a method that Python strings lack, so the import script raises for every
            // person.
            system.DataModel.Store(Host.FieldMapping(mapping, Host.FieldId(connector, typeof(Person), "Name"), Host.EmployeeName, false, "item.Name.no_such_method()"));
            system.DataModel.Store(Host.FieldMapping(mapping, Host.FieldId(connector, typeof(Person), "DepartmentId"), Host.EmployeeDepartment, false));

            List<BaseData> data = null;
            Assert.Contains("[Error]", ConsoleOutput(() => data = connector.GetAllData(new List<RSEntity>())));
            // Only the department field survives: the Name field failed, and Id is the ID field
            // with no column.
            var field = Assert.Single(data.OfType<FieldData>(), x => x.EntityId == alice.Id);
            Assert.Equal(Host.EmployeeDepartment, field.FieldDefinitionId);

            // Reusing the mapping id replaces the stored filter script with one that raises.
            system.DataModel.Store(Host.EntityMapping(mapping, typeof(Person), Host.Employee, "items.no_such_method()"));
            Assert.Contains("[Error]", ConsoleOutput(() => connector.GetAllData(new List<RSEntity>())));
        }

        [Fact]
        public void GetChangedDataItemsGivesNewEntitiesThenOnlyTheChangedFields()
        {
            var connector = StartWithUserRecords();
            var first = connector.GetChangedDataItems(new List<RSEntity>());
            // The first call against stored definitions gives alice and sales as new entities.
            Assert.Equal(new[] { alice.Id.Value, sales.Id }.OrderBy(x => x), first.OfType<EntityData>().Select(x => x.Id).OrderBy(x => x));
            Assert.Equal(3, first.OfType<FieldData>().Count());
            // Stored so that the second call compares against this state.
            system.DataModel.Store(first);

            alice.Name = "alice jones";
            // Both mapped fields change; the second call should give just those two FieldData
            // records and no EntityData.
            alice.DepartmentId = Guid.NewGuid();
            var second = connector.GetChangedDataItems(new List<RSEntity>());
            Assert.Empty(second.OfType<EntityData>());
            Assert.Equal(new[] { Host.EmployeeName, Host.EmployeeDepartment }.OrderBy(x => x), second.OfType<FieldData>().Select(x => x.FieldDefinitionId).OrderBy(x => x));
        }

        [Fact]
        public void SaveDataItemsWritesAnEditedMappedRecordBack()
        {
            var connector = StartWithUserRecords();
            // Stores the converted state first, so the connector has values to fill in fields not
            // in the change set.
            system.DataModel.Store(connector.GetChangedDataItems(new List<RSEntity>()));
            var edits = new List<BaseData>
            {
                new FieldData { EntityTypeId = Host.Employee, EntityId = alice.Id.Value, FieldDefinitionId = Host.EmployeeName, DataValue = "\"Alice Brown\"", ChangeGuid = Guid.NewGuid() },
                new FieldData { EntityTypeId = Guid.NewGuid(), EntityId = Guid.NewGuid(), FieldDefinitionId = Host.EmployeeName, DataValue = "\"x\"", ChangeGuid = Guid.NewGuid() }
            };

            Assert.Equal(edits.Select(x => x.ChangeGuid), connector.SaveDataItems(edits));
            var saved = (Person)Assert.Single(connector.Saved);
            Assert.Equal(alice.Id, saved.Id);
            Assert.Equal("Alice Brown", saved.Name);
            // This checks that the export script ran on the stored reference list.
            Assert.Equal(sales.Id, saved.DepartmentId); // the stored value, set by the export script
        }

        [Fact]
        public void SaveDataItemsWritesBackARecordWithAStringIdAndAnswersOnlyForTheFieldsItWrote()
        {
            var connector = Start(system, alice, new Person { Id = Guid.NewGuid(), Name = "bob" });
            var mapping = Guid.NewGuid();
            system.DataModel.Store(Host.EntityMapping(mapping, typeof(Person), Host.Employee, ""));
            // Name, a string, serves as the ID field, so the host ids are whatever GetAllData
            // makes from the names.
            system.DataModel.Store(Host.FieldMapping(mapping, Host.FieldId(connector, typeof(Person), "Name"), Guid.Empty, true));
            system.DataModel.Store(Host.FieldMapping(mapping, Host.FieldId(connector, typeof(Person), "DepartmentId"), Host.EmployeeDepartment, false, "", "item.DepartmentId = value[0]"));
            // Read in item order, so ids[0] is alice and ids[1] is bob.
            var ids = connector.GetAllData(new List<RSEntity>()).OfType<EntityData>().Where(x => x.EntityTypeId == Host.Employee).Select(x => x.Id).ToList();
            var edits = new List<BaseData>
            {
                new FieldData { EntityTypeId = Host.Employee, EntityId = ids[0], FieldDefinitionId = Host.EmployeeDepartment, DataValue = new List<Guid> { sales.Id }, ChangeGuid = Guid.NewGuid() },
                new FieldData { EntityTypeId = Host.Employee, EntityId = ids[1], FieldDefinitionId = Host.EmployeeDepartment, DataValue = new List<Guid>(), ChangeGuid = Guid.NewGuid() } // the export script raises on an empty list
            };

            // Only the edit that wrote its field is answered.
            Assert.Equal(new[] { edits[0].ChangeGuid }, connector.SaveDataItems(edits));
            // Both objects still reach SaveObjects with their names unchanged, and only alice's
            // department is set.
            Assert.Equal(new[] { "alice smith", "bob" }, connector.Saved.Cast<Person>().Select(x => x.Name));
            Assert.Equal(sales.Id, ((Person)connector.Saved[0]).DepartmentId);
        }

        [Fact]
        public void GetAllDataImportsAFlaggedTypeDirectly()
        {
            var connector = StartWithUserRecords();
            // With Note as a many-to-many reference, its string value is expected as a reference.
            system.DataModel.Store(Host.FieldOverride(Host.FieldId(connector, typeof(Department), "Note"), FieldTypes.ManyToManyReference, Host.StringType));
            var data = connector.GetAllData(new List<RSEntity>());
            var definitions = connector.GetDefinitions().OfType<FieldDefinition>().ToDictionary(x => x.Caption, x => x.Id);

            Assert.Equal(sales.Id, Assert.Single(data.OfType<EntityData>(), x => x.EntityTypeId == DepartmentType).Id);
            var fields = data.OfType<FieldData>().Where(x => x.EntityId == sales.Id).ToDictionary(x => x.FieldDefinitionId);
            // Name and Note only: Id is the ID field and Floor has no override.
            Assert.Equal(2, fields.Count);
            Assert.Equal("\"Sales\"", fields[definitions["Name"]].DataValue);
            // "north wing" becomes the name-based Guid of that text under the string type, in a
            // one-element list.
            Assert.Equal(new List<Guid> { DataTypeConverter.ConvertStringToGuidWithGuidType("north wing", Host.StringType) }, fields[definitions["Note"]].DataValue);
            Assert.Equal(RSEntityTypes.RSReference, fields[definitions["Note"]].DataType);
        }

        [Fact]
        public void SaveDataItemsWritesAnEditedAndANewDirectRecordBack()
        {
            var connector = StartWithUserRecords();
            // Note and Floor as value fields, so their stored values can be filled into saved
            // objects.
            system.DataModel.Store(Host.FieldOverride(Host.FieldId(connector, typeof(Department), "Note"), FieldTypes.ValueField, Host.StringType));
            system.DataModel.Store(Host.FieldOverride(Host.FieldId(connector, typeof(Department), "Floor"), FieldTypes.ValueField, DataTypeConverter.GetGuid(typeof(int))));
            // Stored so that the direct records exist before the edits.
            system.DataModel.Store(connector.GetChangedDataItems(new List<RSEntity>()));
            var name = connector.GetDefinitions().OfType<FieldDefinition>().Single(x => x.Caption == "Name").Id;

            // One edit for the stored sales and one for an id the connector has not seen, which
            // the test expects to come back as a new Department.
            connector.SaveDataItems(new List<BaseData> {
                new FieldData { EntityTypeId = DepartmentType, EntityId = sales.Id, FieldDefinitionId = name, DataValue = "\"Support\"" },
                new FieldData { EntityTypeId = DepartmentType, EntityId = Guid.NewGuid(), FieldDefinitionId = name, DataValue = "\"Legal\"" } });
            // Both are saved in the order of the edits, with the edited names.
            Assert.Equal(new[] { "Support", "Legal" }, connector.Saved.Cast<Department>().Select(x => x.Name));
            var saved = (Department)connector.Saved[0];
            Assert.Equal(sales.Id, saved.Id);
            Assert.Equal("north wing", saved.Note); // stored, not in the change set
            // Floor, like Note, comes from the stored record.
            Assert.Equal(2, saved.Floor);
        }
    }
}
