/*
 * Moves data both ways between a subclass's own .NET objects and the framework's entity and field
 * records. GenerateSettingsEntities reflects over the types from GetAllTypes to build integration
 * entity and field definitions. GetConfiguration reads the stored mappings and definition
 * overrides from the data model. GetAllData and GetChangedDataItems turn the objects from
 * GetAllItemsOfType into EntityData and FieldData, either through configured mappings with
 * optional Python scripts or by importing whole types directly. SaveDataItems runs the other way:
 * it rebuilds instances from field records and passes them to SaveObjects, with EntityDefinitions
 * and TranslatedIDs as the state the passes share, and GenerateSettingsEntities has to fill
 * EntityDefinitions before GetConfiguration or SaveDataItems can match anything against it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Objects;
using System.Linq;
using System.Reflection;
using Library.Data;
using Library.Data.Interfaces;
using Library.DataProxy;
using ALNEVIO.RSProduction.Framework.Scripting;
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;
using DataRepositoryShared.Data;
using Library.Data.Definition;
using DataRepositoryShared;

using ALNEVIO.RSProduction.Framework;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using Library.DataProxy.Helpers;
using Unity;



namespace Component
{
    /// <summary>
    /// Subclasses supply the component identity, the source types (GetAllTypes), their instances
    /// (GetAllItemsOfType) and the write-back (SaveObjects); the rest of the logic is shared here.
    /// InitializeComponent has to run before the data and save methods, because they read the
    /// system manager, container and log that it stores.
    /// </summary>
    public abstract class RSIntegrationManager : IIntegrationManager
    {
        /// <summary>
        /// One serializer instance turns value fields into strings on import and turns them back
        /// with DeserializeObject on save, so both directions use the same format.
        /// </summary>
        SerializeHelper _serializer = new SerializeHelper();

        #region properties

        /// <summary>
        /// Rebuilt on every call to GenerateSettingsEntities, so any ImportAsNewDataType or field
        /// overrides set by InitializeDefinitions are lost until they are applied again;
        /// GetConfiguration() applies the ones stored in the data model.
        /// </summary>
        public List<IntegrationEntityDefinition> EntityDefinitions = new List<IntegrationEntityDefinition>();

        Dictionary<Guid, string> FieldIdToName = new Dictionary<Guid, string>();
        private List<BaseData> GeneratedSettings = new List<BaseData>();  // contains entitydefinitions and fielddefinitions

        /// <summary>
        /// Maps each generated entity Guid to the raw id value read from the source object, so that
        /// saving can set the original id back instead of the Guid. Import adds an entry only when
        /// the Guid is not yet present, so the first value wins. Nothing in this class removes
        /// entries, so they build up across runs.
        /// </summary>
        public Dictionary<Guid, Object> TranslatedIDs { get { return _translatedIDs; } set { _translatedIDs = value; } }
        Dictionary<Guid, Object> _translatedIDs = new Dictionary<Guid, Object>();

        /// <summary>
        /// Field records of the current SaveDataItems call that an error kept from being written
        /// back; their ChangeGuids are left out of its answer.
        /// </summary>
        List<BaseData> UnsavedData = new List<BaseData>();
        #endregion


        #region Setup

        /// <summary>
        /// Taken from the system manager in InitializeComponent; WriteLog and every logging
        /// exception handler below write through it.
        /// </summary>
        protected ALNEVIO.RSProduction.Framework.Infrastructure.ILog _log;
        long InstallationID = 0;
        string BaseDirectory = "";
        /// <summary>
        /// Component settings as passed to InitializeComponent; GetSettingsValue searches them by
        /// name.
        /// </summary>
        public List<ComponentSetting> Settings;
        ISystemManager SystemManager;
        /// <summary>
        /// Same container that SystemManager.Container returns, held separately;
        /// GenerateDataFromObjects checks it for a registered IPythonHost.
        /// </summary>
        IUnityContainer _container;

        protected RSIntegrationManager()
        {
        }

        /// <summary>
        /// Receives the rebuilt source objects from SaveDataItems. It can be called twice per save,
        /// once for mapped types and once for directly imported types, and each call gets a
        /// non-empty list.
        /// </summary>
        public abstract void SaveObjects(List<object> InstancesToSave);

        /// <summary>
        /// Written into the SourceComponent fields of every definition record and used as the
        /// Source of the data types that GetDefinitions publishes.
        /// </summary>
        public abstract Guid ComponentId { get; }
        public abstract string ComponentCaption { get; }
        public abstract string ComponentDescription { get; }
        public abstract List<ComponentSetting> GetDefaultComponentSettings();
        public abstract IComponent Clone();

        public ALNEVIO.RSProduction.Framework.Infrastructure.ILog Log { get { return _log; } }

        /// <summary>
        /// Tags every message with ComponentCaption; the level defaults to Event.
        /// </summary>
        protected void WriteLog(string message, ALNEVIO.RSProduction.Framework.Infrastructure.LogItemType logLevel = ALNEVIO.RSProduction.Framework.Infrastructure.LogItemType.Event)
        {
            _log.Write(logLevel, message, this.ComponentCaption);
        }

        /// <summary>
        /// InitializeDefinitions only edits the current EntityDefinitions, and the tree keeps only
        /// mappings whose definition is in that list. A GenerateSettingsEntities call must
        /// therefore come first, or the result is empty.
        /// </summary>
        public List<IntegrationEntityMapping> GetConfiguration()
        {
            // Reads the four integration configuration types from the data model with the flag set
            // to true, applies the stored definition overrides, then builds the mapping tree.
            var module = SystemManager.Container.Resolve<IDataModel>();
            var model = new List<RSEntity>();

            // A fresh converter per call unboxes the stored items into RSEntity objects whose
            // FieldData holds the field values.
            var converter = new DataConverter(module.EmptyTypes,new SerializeHelper());
            model.AddRange(converter.UnBoxItemsToList(module.GetItems(IntegrationTypes.IntegrationEntityDefinition, true)));
            model.AddRange(converter.UnBoxItemsToList(module.GetItems(IntegrationTypes.IntegrationEntityMapping, true)));
            model.AddRange(converter.UnBoxItemsToList(module.GetItems(IntegrationTypes.IntegrationFieldDefinition, true)));
            model.AddRange(converter.UnBoxItemsToList(module.GetItems(IntegrationTypes.IntegrationFieldMapping, true)));

            // Overrides such as ImportAsNewDataType land on the shared EntityDefinitions objects,
            // and the mappings built next point to those same objects.
            InitializeDefinitions(model);
            return GetConfiguration(model);
        }

        /// <summary>
        /// Builds the mapping tree from records already in CurrentModel, entity mappings first and
        /// then the field mappings attached to them. Each reference field is read as the first Guid
        /// of its List&lt;Guid&gt; value. A missing field gives Guid.Empty, an empty script or
        /// false.
        /// </summary>
        public List<IntegrationEntityMapping> GetConfiguration(List<RSEntity> CurrentModel)
        {
            var entityMappings = CurrentModel.Where(x => x.EntityTypeId == IntegrationTypes.IntegrationEntityMapping).ToList();
            var FieldMappings = CurrentModel.Where(x => x.EntityTypeId == IntegrationTypes.IntegrationFieldMapping).ToList();

            var ReturnList = new List<IntegrationEntityMapping>();

            foreach (var entityMapping in entityMappings)
            {
                var config = new IntegrationEntityMapping();
                config.ID = entityMapping.Id;
                config.FilterScript = entityMapping.FieldData.Values.Where(x => x.FieldDefinitionId == IntegrationTypes.IntegrationEntityMapping_FilterScript).Select(x => x.DataValue.ToString()).FirstOrDefault() ?? "";
                // The target type is the first Guid of the stored reference list, so an empty list
                // gives Guid.Empty as MappedEntityGuid.
                config.MappedEntityGuid = entityMapping.FieldData.Values.Where(x => x.FieldDefinitionId == IntegrationTypes.IntegrationEntityMapping_ConvertToType).Select(x => ((List<Guid>)x.DataValue).FirstOrDefault()).FirstOrDefault();
                Guid entityDefinitionGuid = entityMapping.FieldData.Values.Where(x => x.FieldDefinitionId == IntegrationTypes.IntegrationEntityMapping_IntegrationEntityDefinition).Select(x => ((List<Guid>)x.DataValue).FirstOrDefault()).FirstOrDefault();
                // An entity mapping whose definition is not among the current EntityDefinitions is
                // dropped. Its field mappings go with it, because they can only attach to mappings
                // in ReturnList.
                if (EntityDefinitions.Select(x => x.ID).Contains(entityDefinitionGuid))
                {
                    config.EntityDefinition = EntityDefinitions.Where(x => x.ID == entityDefinitionGuid).FirstOrDefault();
                    config.FieldMappings = new List<IntegrationFieldMapping>();

                    ReturnList.Add(config);
                }
            }

            // Field mappings are read after all entity mappings, so their order in the model does
            // not matter.
            foreach (var fieldMapping in FieldMappings)
            {
                var config = new IntegrationFieldMapping();
                config.ID = fieldMapping.Id;
                config.ExportScript = fieldMapping.FieldData.Values.Where(x => x.FieldDefinitionId == IntegrationTypes.IntegrationFieldMapping_ExportScript).Select(x => x.DataValue.ToString()).FirstOrDefault() ?? "";
                // IDField is parsed from the stored value's text, so "True" gives true; a mapping
                // without this field gets false.
                config.IDField = fieldMapping.FieldData.Values.Where(x => x.FieldDefinitionId == IntegrationTypes.IntegrationFieldMapping_IDField).Select(x => bool.Parse(x.DataValue.ToString())).FirstOrDefault();
                config.ImportScript = fieldMapping.FieldData.Values.Where(x => x.FieldDefinitionId == IntegrationTypes.IntegrationFieldMapping_ImportScript).Select(x => x.DataValue.ToString()).FirstOrDefault() ?? "";
                config.MappedFieldGuid = fieldMapping.FieldData.Values.Where(x => x.FieldDefinitionId == IntegrationTypes.IntegrationFieldMapping_ConvertToField).Select(x => ((List<Guid>)x.DataValue).FirstOrDefault()).FirstOrDefault();
                Guid fieldDefinitionGuid = fieldMapping.FieldData.Values.Where(x => x.FieldDefinitionId == IntegrationTypes.IntegrationFieldMapping_IntegrationFieldDefinition).Select(x => ((List<Guid>)x.DataValue).FirstOrDefault()).FirstOrDefault();
                Guid entityMappingGuid = fieldMapping.FieldData.Values.Where(x => x.FieldDefinitionId == IntegrationTypes.IntegrationFieldMapping_IntegrationEntityMapping).Select(x => ((List<Guid>)x.DataValue).FirstOrDefault()).FirstOrDefault();

                // A field mapping that points to no entity mapping in the tree is left out without
                // any message.
                IntegrationEntityMapping entityMapping = ReturnList.Where(x => x.ID == entityMappingGuid).FirstOrDefault();

                if (entityMapping != null)
                {
                    // FieldDefinition stays null when the stored definition id matches no field of
                    // the entity. Import skips such mappings, and an ID mapping without a
                    // definition stops import of the whole entity type.
                    config.FieldDefinition = entityMapping.EntityDefinition.FieldDefinitions.Where(x => x.ID == fieldDefinitionGuid).FirstOrDefault();
                    entityMapping.FieldMappings.Add(config);
                }
            }

            return ReturnList;
        }

        /// <summary>
        /// Regenerates the definition records, which also replaces EntityDefinitions, and keeps the
        /// result in GeneratedSettings.
        /// </summary>
        public List<BaseData> GetAllDataItems()
        {

            GeneratedSettings = GenerateSettingsEntities();
            return GeneratedSettings;

        }

        /// <summary>
        /// Returns the definition records followed by the data records of every mapped or directly
        /// imported type.
        /// </summary>
        public List<BaseData> GetAllData(List<RSEntity> CurrentModel)
        {

            var moduleData = new List<BaseData>();

            // Must come before GetConfiguration. This call rebuilds EntityDefinitions, and
            // GetConfiguration then applies the stored overrides to the fresh objects; in the
            // other order the overrides would be thrown away.
            moduleData.AddRange(GenerateSettingsEntities()); // add only settings entities, no data!

            var EntityMappings = GetConfiguration();
            WriteLog("------------------------ Getting all items starting --------------------------");
            // Asks the subclass for the instances of each mapped definition's type and of each
            // type imported as a new data type. Union drops a type id that appears in both lists,
            // so each type is fetched once.
            var objects = GetAllItemsOfType(EntityMappings.Select(x => x.EntityDefinition.ID).Union(EntityDefinitions.Where(x=>x.ImportAsNewDataType).Select(x=>x.ID)).ToList());
            WriteLog("------------------------ Integration returned " + objects.Count.ToString() + " items --------------------------");
            moduleData.AddRange(GenerateDataFromObjects(objects, EntityMappings));

            

            return moduleData;
        }

        private List<BaseData> GetReceivingReferences(List<BaseData> objects)
        {
            return new List<BaseData>();
        }

        /// <summary>
        /// Transforms an object to a Library.Data.BaseData
        /// </summary>
        private List<BaseData> GenerateDataFromObjects(List<object> objects, List<IntegrationEntityMapping> EntityMappings)
        {

            var ReturnList = new List<BaseData>();

            // Without a registered IPythonHost nothing is extracted and an empty list comes back.
            // This includes directly imported types, even though they run no scripts.
            if (_container.IsRegistered(typeof(IPythonHost)))
            {
                var host = _container.Resolve<IPythonHost>();

                // Direct-import records are added before mapped ones. Both write into the same
                // ReturnList and TranslatedIDs, so if direct import sees an id first, its raw
                // value is the one kept.
                ExtractObjectsFromDirectImport(objects, ReturnList);
                ExtractObjectsFromMapping(objects, EntityMappings, host, ReturnList);
            }
            return ReturnList;
        }

        /// <summary>
        /// Turns instances of each type marked ImportAsNewDataType into records of a generated data
        /// type, using the definition's field settings instead of mappings. Failures at field, item
        /// and definition level are swallowed without logging. Value serialization errors are the
        /// one case that is logged.
        /// </summary>
        private void ExtractObjectsFromDirectImport(List<object> objects, List<BaseData> ReturnList)
        {
                foreach (var definition in EntityDefinitions.Where(x=>x.ImportAsNewDataType))
                {
                    try
                    {
                        // Matches on the exact runtime type, so instances of subclasses of the
                        // definition's type are not picked up.
                        var MappedObjects = objects.Where(x => x.GetType() == definition.EntityType).ToList();
                        // A type with no field marked as the ID field is skipped entirely.
                        IntegrationFieldDefinition idFieldDefinition = definition.FieldDefinitions.Where(x => x.FieldType == FieldTypes.IDField).FirstOrDefault();
                        if (idFieldDefinition != null)
                        {
                           

                            foreach (var item in MappedObjects)
                            {
                                try
                                {
                                    var e = new EntityData();
                                    // The generated type id comes from the definition's name and
                                    // id. GetDefinitions and SaveDataItems derive it the same way,
                                    // and that shared derivation is what ties these records to the
                                    // published type.
                                    e.EntityTypeId = DataTypeConverter.ConvertStringToGuidWithGuidType(definition.Name, definition.ID);

                                    var fieldName = idFieldDefinition.Name;
                                    // If the object has no property by that name, or the value is
                                    // null, this throws; the catch after the item loop then drops
                                    // the item.
                                    var EntityId = item.GetType().GetProperty(fieldName).GetValue(item, null);
                                    // A Guid id is used as it is; anything else is converted from
                                    // its text together with the entity type id.
                                    if (EntityId is Guid)
                                        e.Id = (Guid)EntityId;
                                    else
                                        e.Id = DataTypeConverter.ConvertStringToGuidWithGuidType(EntityId.ToString(), e.EntityTypeId);

                                    // The raw id value is stored under the Guid so that
                                    // SaveDirectImportedData can write it back.
                                    if (!this.TranslatedIDs.ContainsKey(e.Id))
                                        this.TranslatedIDs.Add(e.Id, item.GetType().GetProperty(fieldName).GetValue(item, null));
                                    ReturnList.Add(e);

                                    // Only fields that have a field type and a target data type
                                    // and are not excluded are exported. GetDefinitions uses the
                                    // same filter, so no record is produced for a field the
                                    // generated type lacks.
                                    IEnumerable<IntegrationFieldDefinition> otherFields = definition.FieldDefinitions.Where(x => x.FieldType != Guid.Empty && x.Exclude == false && x.ConvertToDataType != Guid.Empty);

                                    List<IntegrationFieldDefinition> idFields = new List<IntegrationFieldDefinition>();
                                    idFields.Add(idFieldDefinition);

                                    // Removes the ID field, whose value already became the entity
                                    // id.
                                    List<IntegrationFieldDefinition> ListToExport = otherFields.Except(idFields).ToList(); // fields without id

                                    foreach (var f in ListToExport)
                                    {
                                        try
                                        {
                                            var field = new FieldData();
                                            field.EntityId = e.Id;
                                            // Uses the same derived field id that GetDefinitions
                                            // gives the generated field.
                                            field.FieldDefinitionId = DataTypeConverter.ConvertStringToGuidWithGuidType(f.Name, f.ID);
                                            field.EntityTypeId = e.EntityTypeId;

                                            // Value and caption fields are stored serialized;
                                            // every other field type is handled as a reference.
                                            if (f.FieldType == FieldTypes.ValueField || f.FieldType == FieldTypes.CaptionField) // if number or caption
                                            {
                                                try
                                                {
                                                    field.DataValue = _serializer.SerializeObject(item.GetType().GetProperty(f.Name).GetValue(item, null));
                                                }
                                                catch (Exception ex)
                                                {
                                                    // No record rather than one with no value,
                                                    // which would read as a cleared field.
                                                    this._log.UnhandledException(ex, ComponentCaption);
                                                    // Skips only this field; the entity record and its
                                                    // other fields are still returned.
                                                    continue;
                                                }
                                            }
                                            else // if reference
                                            {
                                                var value = item.GetType().GetProperty(f.Name).GetValue(item, null);

                                                // A reference always ends up as a List<Guid>: a
                                                // single Guid is wrapped, a List<Guid> is kept, and
                                                // any other value is converted against the field's
                                                // ConvertToDataType.
                                                if (value is Guid)
                                                    field.DataValue = new List<Guid>() { (Guid)value };
                                                else if (value is List<Guid>)
                                                    field.DataValue = value;
                                                else
                                                {
                                                    ConvertReferenceFieldToGuidList(f, field, value);
                                                }

                                                // Marks the record as a reference whichever
                                                // conversion produced its value.
                                                field.DataType = RSEntityTypes.RSReference;
                                            }

                                            ReturnList.Add(field);
                                        }
                                        catch
                                        {

                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
        }

        /// <summary>
        /// Produces records for each configured entity mapping. It filters the instances with an
        /// optional script, derives the entity Guid from the ID field mapping, then writes one
        /// field record per other mapping. Errors are logged and skip one field, one item or one
        /// whole mapping, depending on where they happen.
        /// </summary>
        private void ExtractObjectsFromMapping(List<object> objects, List<IntegrationEntityMapping> EntityMappings, IPythonHost host, List<BaseData> ReturnList)
        {
            // Ids of every reference column across all current data store definitions. A mapped
            // target field in this list gets a List<Guid> value instead of a serialized one.
            var propertiesToFix = SystemManager.DataRepository.DataStore.GetCurrentDefinitions().SelectMany(x => x.Columns).Where(x => x.Value.IsReference).Select(x => x.Value.ID).ToList();

            foreach (var entityMapping in EntityMappings)
            {
                try
                {

                    WriteLog("------------------------ Integrating " + entityMapping.EntityDefinition.EntityType.ToString() + " --------------------------");

                    Type CurrentType = entityMapping.EntityDefinition.EntityType;
                    // Compares Type.GUID values rather than the Type objects themselves.
                    var MappedObjects = objects.Where(x => x.GetType().GUID == CurrentType.GUID).ToList();
                    WriteLog("------------------------ Found " + MappedObjects.Count.ToString() + " items --------------------------");

                    // A null or empty filter keeps all instances; otherwise the script receives
                    // the whole list and its result replaces it.
                    if (entityMapping.FilterScript != null && entityMapping.FilterScript != "")
                    {
                        MappedObjects = host.ExecuteExpression(entityMapping.FilterScript, MappedObjects);
                    }

                    IntegrationFieldMapping IdFieldMapping = entityMapping.FieldMappings.Where(x => x.IDField).FirstOrDefault();
                    // Without an ID field mapping that resolves to a field definition, nothing of
                    // this entity type is imported.
                    if (IdFieldMapping != null && IdFieldMapping.FieldDefinition != null)
                    {

                        foreach (var item in MappedObjects)
                        {
                            try
                            {

                                var e = new EntityData();
                                // Records carry the mapped target type, not the source
                                // definition's id.
                                e.EntityTypeId = entityMapping.MappedEntityGuid;

                                var fieldName = IdFieldMapping.FieldDefinition.Name; 
                                // An import script on the ID mapping computes the id from the
                                // whole item; without one, the ID property is read directly.
                                if (IdFieldMapping.ImportScript != null && IdFieldMapping.ImportScript != "")
                                {
                                    // A null script result makes ToString throw, and the catch
                                    // around the item logs it and skips the item.
                                    var EntityId = host.ExecuteExpression(IdFieldMapping.ImportScript, item);
                                    if (EntityId is Guid)
                                        e.Id = (Guid)EntityId;
                                    else
                                        e.Id = DataTypeConverter.ConvertStringToGuidWithGuidType(EntityId.ToString(), e.EntityTypeId);
                                }
                                else
                                {
                                    var EntityId = item.GetType().GetProperty(fieldName).GetValue(item, null);

                                    if (EntityId == null) continue; // objekt skall ej synkas

                                    if (EntityId is Guid)
                                        e.Id = (Guid)EntityId;
                                    else
                                        e.Id = DataTypeConverter.ConvertStringToGuidWithGuidType(EntityId.ToString(), e.EntityTypeId);
                                }

                                // The raw property value is stored even when the id came from the
                                // import script. Saving without an export script therefore writes
                                // that property value back, not the script's result.
                                if (!this.TranslatedIDs.ContainsKey(e.Id))
                                    this.TranslatedIDs.Add(e.Id, item.GetType().GetProperty(fieldName).GetValue(item, null));
                                ReturnList.Add(e);

                                // Skips the ID mapping, already handled above, and any mapping
                                // without a resolved field definition.
                                foreach (var fieldMapping in entityMapping.FieldMappings.Where(x => x.IDField == false && x.FieldDefinition != null).ToList())
                                {
                                    try
                                    {
                                        var field = new FieldData();
                                        field.EntityId = e.Id;
                                        // Field records are keyed by the mapped target field, and
                                        // the change and save paths look them up by
                                        // MappedFieldGuid.
                                        field.FieldDefinitionId = fieldMapping.MappedFieldGuid;
                                        field.EntityTypeId = e.EntityTypeId;

                                        var propertyName = fieldMapping.FieldDefinition.Name;

                                        // The source property is read before any script runs. A
                                        // mapping whose field has no matching property therefore
                                        // fails even when it has an import script; the error is
                                        // logged and the field skipped.
                                        var value = item.GetType().GetProperty(propertyName).GetValue(item, null);

                                        if (fieldMapping.ImportScript != null && fieldMapping.ImportScript != "")
                                        {
                                            // The script receives the whole item, not the property
                                            // value, and its result replaces the value read above.
                                            value = host.ExecuteExpression(fieldMapping.ImportScript, item);
                                        }

                                        // Reference handling depends on the target field's column,
                                        // not on the source property's type.
                                        if (propertiesToFix.Contains(field.FieldDefinitionId))
                                        {
                                            if (value is Guid)
                                                field.DataValue = new List<Guid>() { (Guid)value };
                                            else if (value is List<Guid>)
                                                field.DataValue = value;
                                            else
                                            {
                                                // Fills a missing target type from the target
                                                // column's DataType. This changes the shared field
                                                // definition, so later items in this run reuse the
                                                // value.
                                                if (fieldMapping.FieldDefinition.ConvertToDataType == default(Guid))
                                                {
                                                    var type = SystemManager.DataRepository.DataStore.GetCurrentDefinitions().SelectMany(x => x.Columns).Where(x => x.Key == fieldMapping.MappedFieldGuid).FirstOrDefault();
                                                    fieldMapping.FieldDefinition.ConvertToDataType = type.Value.DataType;
                                                }
                                                ConvertReferenceFieldToGuidList(fieldMapping.FieldDefinition, field, value);
                                            }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                field.DataValue = _serializer.SerializeObject(value);
                                            }
                                            catch (Exception ex)
                                            {
                                                this._log.UnhandledException(ex, ComponentCaption);
                                                // Skips this field only; a serialization error on
                                                // one value does not drop the entity.
                                                continue;
                                            }
                                        }

                                        // Checked on the final value, so a non-reference column
                                        // whose script returns a List<Guid> is also marked as a
                                        // reference.
                                        if (field.DataValue is List<Guid>)
                                            field.DataType = RSEntityTypes.RSReference;

                                        ReturnList.Add(field);
                                    }
                                    catch (Exception ex)
                                    {
                                        this._log.UnhandledException(ex, ComponentCaption);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                this._log.UnhandledException(ex, ComponentCaption);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this._log.UnhandledException(ex, ComponentCaption);
                }
            }
        }

        /// <summary>
        /// Converts any reference value to a List&lt;Guid&gt;, each element turned into a Guid from
        /// its text and the field's ConvertToDataType; null gives an empty list. Strings are tested
        /// before IEnumerable because a string is itself enumerable and would otherwise be split
        /// into characters. For example, an int 42 falls through to the last branch and gives a
        /// one-element list built from "42".
        /// </summary>
        private static void ConvertReferenceFieldToGuidList(IntegrationFieldDefinition field, FieldData convertedField, object ReferenceValue)
        {
            if (ReferenceValue == null)
                convertedField.DataValue = new List<Guid>();
            else if (ReferenceValue is string)
                convertedField.DataValue = new List<Guid>() { DataTypeConverter.ConvertStringToGuidWithGuidType(ReferenceValue.ToString(), field.ConvertToDataType) };
            else if (typeof(IEnumerable).IsAssignableFrom(ReferenceValue.GetType()))
            {
                var list = ReferenceValue as IEnumerable;
                var guids = new List<Guid>();
                foreach (var i in list)
                {
                    guids.Add(DataTypeConverter.ConvertStringToGuidWithGuidType(i.ToString(), field.ConvertToDataType));
                }
                convertedField.DataValue = guids;
            }
            else if (typeof(Array).IsAssignableFrom(ReferenceValue.GetType()))
            {
                var list = ReferenceValue as Array;
                var guids = new List<Guid>();
                foreach (var i in list)
                {
                    guids.Add(DataTypeConverter.ConvertStringToGuidWithGuidType(i.ToString(), field.ConvertToDataType));
                }
                convertedField.DataValue = guids;
            }
            else if (typeof(ArrayList).IsAssignableFrom(ReferenceValue.GetType()))
            {
                var list = ReferenceValue as ArrayList;
                var guids = new List<Guid>();
                foreach (var i in list)
                {
                    guids.Add(DataTypeConverter.ConvertStringToGuidWithGuidType(i.ToString(), field.ConvertToDataType));
                }
                convertedField.DataValue = guids;
            }
            else if (typeof(ObjectQuery).IsAssignableFrom(ReferenceValue.GetType()))
            {
                var query = ReferenceValue as ObjectQuery;
                var guids = new List<Guid>();
                foreach (var o in (IEnumerable)query)
                {
                    guids.Add(DataTypeConverter.ConvertStringToGuidWithGuidType(o.ToString(), field.ConvertToDataType));
                }
                convertedField.DataValue = guids;
            }
            else  // reference 
                convertedField.DataValue = new List<Guid>() { DataTypeConverter.ConvertStringToGuidWithGuidType(ReferenceValue.ToString(), field.ConvertToDataType) };
        }

        /// <summary>
        /// Reflects over every type from GetAllTypes, returns its integration definition records
        /// and builds a fresh EntityDefinitions list. Each type yields an entity definition record
        /// with Name, SourceComponent and IntegrationFields fields. Each public property yields a
        /// field definition record with Name, DataType, IntegrationEntity and SourceComponent
        /// fields, so a type with 3 properties gives 4 + 3 × 5 = 19 records.
        /// </summary>
        public List<BaseData> GenerateSettingsEntities()
        {
            var modelBase = new List<BaseData>();

            var Definitions = new List<IntegrationEntityDefinition>();

            // Records are stamped with the default data manager's component id when the system has
            // one, and with this component's own id otherwise.
            Guid currentSource = SystemManager.DefaultDataManager == null ? ComponentId : SystemManager.DefaultDataManager.ComponentId;

            foreach (var type in GetAllTypes())
            {
                var definition = new IntegrationEntityDefinition();
                // InitializeDefinitions finds stored overrides by this id, so it has to come out
                // the same for a given type on every run.
                definition.ID = DataTypeConverter.GetGuid(type);
                definition.Name = type.Name;
                definition.EntityType = type;
                definition.FieldDefinitions = new List<IntegrationFieldDefinition>();

                Definitions.Add(definition);

                var source = new EntityData();
                source.EntityTypeId = IntegrationTypes.IntegrationEntityDefinition;
                source.Id = DataTypeConverter.GetGuid(type);
                source.Source = currentSource;
                modelBase.Add(source);

                modelBase.Add(new FieldData()
                {
                    EntityTypeId = source.EntityTypeId,
                    EntityId = source.Id,
                    DataValue = type.Name,
                    FieldDefinitionId = IntegrationTypes.IntegrationEntityDefinition_Name,
                    Source = currentSource
                });

                var fields = type.GetProperties();

                modelBase.Add(new FieldData()
                {
                    EntityTypeId = source.EntityTypeId,
                    EntityId = source.Id,
                    DataValue = new List<Guid>() { ComponentId },
                    FieldDefinitionId = IntegrationTypes.IntegrationEntityDefinition_SourceComponent,
                    Source = currentSource
                });

                // Holds the ids already given to this type's properties so ConvertToGuid can avoid
                // a collision within the type; the list also becomes the IntegrationFields value.
                var guids = new List<Guid>();

                foreach (var field in fields)
                {

                    var fieldDefinition = new IntegrationFieldDefinition();
                    // The attempt number starts at 0, which means no prefix; ConvertToGuid raises
                    // it on each collision.
                    fieldDefinition.ID = ConvertToGuid(guids, type, field, 0);
                    guids.Add(fieldDefinition.ID);
                    fieldDefinition.Name = field.Name;
                    // Only the property type's short name is stored, for example "Int32" or
                    // "String".
                    fieldDefinition.DataType = field.PropertyType.Name;
                    definition.FieldDefinitions.Add(fieldDefinition);

                    var target = new EntityData();
                    target.EntityTypeId = IntegrationTypes.IntegrationFieldDefinition;
                    target.Id = fieldDefinition.ID;
                    target.Source = currentSource;
                    modelBase.Add(target);
                    modelBase.Add(new FieldData()
                    {
                        EntityTypeId = target.EntityTypeId,
                        EntityId = target.Id,
                        DataValue = field.Name,
                        FieldDefinitionId = IntegrationTypes.IntegrationFieldDefinition_Name,
                        Source = currentSource
                    });

                    modelBase.Add(new FieldData()
                    {
                        EntityTypeId = target.EntityTypeId,
                        EntityId = target.Id,
                        DataValue = field.PropertyType.Name,
                        FieldDefinitionId = IntegrationTypes.IntegrationFieldDefinition_DataType,
                        Source = currentSource
                    });

                    modelBase.Add(new FieldData()
                    {
                        EntityTypeId = target.EntityTypeId,
                        EntityId = target.Id,
                        DataValue = new List<Guid>() { source.Id },
                        FieldDefinitionId = IntegrationTypes.IntegrationFieldDefinition_IntegrationEntity,
                        Source = currentSource
                    });

                    modelBase.Add(new FieldData()
                    {
                        EntityTypeId = target.EntityTypeId,
                        EntityId = target.Id,
                        DataValue = new List<Guid>() { ComponentId },
                        FieldDefinitionId = IntegrationTypes.IntegrationFieldDefinition_SourceComponent,
                        Source = currentSource
                    });
                }

                // Lists all field definition ids of the type, forming a reference from the entity
                // definition to its fields.
                modelBase.Add(new FieldData()
                {
                    EntityId = source.Id,
                    DataValue = guids,
                    FieldDefinitionId = IntegrationTypes.IntegrationEntityDefinition_IntegrationFields,
                    Source = currentSource
                });


            }
            EntityDefinitions = Definitions;
            return modelBase;
        }

        /// <summary>
        /// Reverses the string char by char, so "Id" gives "dI"; ConvertToGuid encodes names in
        /// this reversed order.
        /// </summary>
        public string Reverse(string str)
        {
            int len = str.Length;
            char[] arr = new char[len];

            for (int i = 0; i < len; i++)
            {
                arr[i] = str[len - 1 - i];
            }

            return new string(arr);
        }

        /// <summary>
        /// Derives a property's field id from its name and its type's Guid. The reversed name in
        /// hex fills the front of the Guid text, dashes go in at positions 8, 13, 18 and 23, and
        /// the rest comes from the type Guid's text. For example, "Id" gives "6449" followed by the
        /// type Guid's text from index 4 onward.
        /// </summary>
        private Guid ConvertToGuid(List<Guid> PreviousFieldIDs, Type t, PropertyInfo prop, int Addnumber)
        {
            var s = ConvertToHex(Reverse(prop.Name));
            // On a collision the attempt number is put in front, so "1" + "6449" gives "16449" and
            // a new id.
            if (Addnumber > 0)
                s = Addnumber.ToString() + s;
            if (s.Length > 8)
            {
                s = s.Insert(8, "-");
                if (s.Length > 13)
                {
                    s = s.Insert(13, "-");
                    if (s.Length > 18)
                    {
                        s = s.Insert(18, "-");
                        if (s.Length > 23)
                        {
                            s = s.Insert(23, "-");
                        }
                    }
                }
            }

            Guid result;

            // A short text is completed from the type Guid's text at the same offset, giving 36
            // characters. A longer one is cut to 30 characters, which with 4 dashes keeps 26 hex
            // digits; without a prefix, only the last 13 characters of the name then affect the
            // result.
            if (s.Length < 30)
            {
                result = Guid.Parse(s + DataTypeConverter.GetGuid(t).ToString().Substring(s.Length));
            }
            else
            {
                result = Guid.Parse(s.Substring(0, 30) + DataTypeConverter.GetGuid(t).ToString().Substring(30));
            }

            // Recurses with the next number until the id is new for this type; the growing prefix
            // changes the front of the text on every attempt.
            if (PreviousFieldIDs.Contains(result))
            {
                return ConvertToGuid(PreviousFieldIDs, t, prop, Addnumber + 1);
            }
            else
                return result;
        }

        /// <summary>
        /// Writes each char as at least two lowercase hex digits, so "ab" gives "6162".
        /// </summary>
        public string ConvertToHex(string asciiString)
        {
            string hex = "";
            foreach (char c in asciiString)
            {

                hex += String.Format("{0:x2}", (int)c);
            }
            return hex;
        }


        /// <summary>
        /// Returns the records that differ from what the data model holds: all entity and field
        /// records of entities the model does not have yet, plus field records whose value changed
        /// for entities it does have. The fresh records come from GetAllData, so definition records
        /// are compared too. Stored entities are added to CurrentModel along the way.
        /// </summary>
        public List<BaseData> GetChangedDataItems(List<RSEntity> CurrentModel)
        {
            var returnList = new List<BaseData>();

            var module = SystemManager.Container.Resolve<IDataModel>();
            var model = new List<RSEntity>();

            var converter = new DataConverter(module.EmptyTypes, new SerializeHelper());

            WriteLog("------------------------ Integration starting --------------------------");
            List<BaseData> changedItems = GetAllData(model);

                      
            // Removes duplicates, keeping the first occurrence: entity records by Id, and field
            // records by entity, entity type and field definition.
            var changedEntityData = changedItems.OfType<EntityData>().GroupBy(c => c.Id.ToString()).Select(x => x.FirstOrDefault()).ToList<BaseData>();
            changedEntityData.AddRange(changedItems.OfType<FieldData>().GroupBy(c => new { eid = c.EntityId, tid = c.EntityTypeId, fid = c.FieldDefinitionId }).Select(x => x.FirstOrDefault()).ToList());

            // Looks up each entity id in the data model one at a time; an id the model lacks
            // leaves CurrentModel unchanged and later counts as new.
            foreach (var entityId in changedItems.OfType<EntityData>().Select(x => x.Id).Distinct().ToList())
            {
                 var item = module.GetItem(entityId);                
                 if (item != null)
                    CurrentModel.Add(converter.UnBoxRSItem(item));
            }


            var previousEntities = changedEntityData.OfType<EntityData>().Join(CurrentModel, c => c.Id, l => l.Id, (c, l) => l).ToList();

             // Ids read now but absent from the data model.
             var newEntities = (changedEntityData.OfType<EntityData>().Select(x => x.Id).Except(previousEntities.Select(y => y.Id))).ToList();
           
            if (newEntities.Count > 0)
                WriteLog(newEntities.Count.ToString() + " new entities detected");

            // Flattens the stored entities into plain field records with entity, field definition
            // and value, the shape the comparison below joins on.
            var storedFieldData = previousEntities.Select(f => new { fields = f.FieldData.Values.Select(x => new FieldData() { EntityId = f.Id, FieldDefinitionId = x.FieldDefinitionId, DataValue = x.DataValue }).ToList() }).SelectMany(x => x.fields).ToList();

            var metadef = SystemManager.DataRepository.DataStore.GetCurrentDefinitions().SelectMany(x => x.Columns).ToList();

            // A fresh field record counts as changed only if the data store knows its column and
            // the stored entity has a value for the same field. References compare as sets of
            // Guids, so fresh [A, B] against stored [B, A] has equal counts and an intersection of
            // 2 and is unchanged. Other values compare by serialized text, with null treated as an
            // empty string. A field the stored entity lacks gives no join row, so it is returned
            // only when its entity is new.
            var DataFieldsWithChanges = changedEntityData.OfType<FieldData>().Join(metadef, current => current.FieldDefinitionId, definition => definition.Key, (current, definition) => new {current, definition}).Join(storedFieldData, m=>new{Entity = m.current.EntityId, FieldDef = m.current.FieldDefinitionId}, d=> new{ Entity = d.EntityId, FieldDef = d.FieldDefinitionId}, (m,d)=> new {current = m, lastLoad = d}).Where(c => (c.current.definition.Value.IsReference) ? ((List<Guid>)c.current.current.DataValue).Count != ((List<Guid>)c.lastLoad.DataValue).Count || !(((List<Guid>)c.current.current.DataValue).Intersect(((List<Guid>)c.lastLoad.DataValue)).Count() == ((List<Guid>)c.current.current.DataValue).Count) : (c.current.current.DataValue != null ? _serializer.SerializeObject(c.current.current.DataValue) : "") != (c.lastLoad.DataValue != null ? _serializer.SerializeObject(c.lastLoad.DataValue) : "")).Select(c => c.current.current).ToList();


            // This block only logs the counts, the captions of the changed columns separated by
            // apostrophes, and a duplicate count; it does not change the result.
            if (DataFieldsWithChanges.Count > 0)
            {
                WriteLog(DataFieldsWithChanges.Count.ToString() + " changed fields detected");

                var duplicateEntitiesToRemove = changedEntityData.OfType<EntityData>().GroupBy(c => c.Id).Select(g => g.Count()).Where(x => x > 1).ToList();

                var duplicateFieldsToRemove = DataFieldsWithChanges.GroupBy(c => c.FieldDefinitionId).Select(g => g.FirstOrDefault()).ToList();

                var fieldNames = duplicateFieldsToRemove.Join(metadef, c => c.FieldDefinitionId, d => d.Key, (c, d) => d.Value.Caption).ToList();

                WriteLog(string.Join("'",fieldNames));

                if (duplicateEntitiesToRemove.Count > 0)
                {
                    _log.Information("Antal dubletter = " + duplicateEntitiesToRemove.Count.ToString(), this.ComponentCaption);
                }
            }
            
            // New entities are returned whole: their entity record plus every fresh field record
            // for them.
            returnList = changedEntityData.OfType<EntityData>().Join(newEntities, c => c.Id, l => l, (c, l) => c).ToList<BaseData>();

            returnList.AddRange(changedEntityData.OfType<FieldData>().Join(newEntities, c => c.EntityId, l => l, (c, l) => c).ToList());

            // Changed fields of stored entities come last. They cannot overlap the new-entity
            // records, because new entities have no stored fields to join against.
            returnList.AddRange(DataFieldsWithChanges);

            return returnList;
        }

        public bool ReadOnlyDataManager()
        {
            return false;
        }

        /// <summary>
        /// Splits the incoming records into those of mapped target types and those of directly
        /// imported types, and writes each group back. It relies on EntityDefinitions built by an
        /// earlier GenerateSettingsEntities call on this instance, since both filters match against
        /// it.
        /// </summary>
        public List<Guid> SaveDataItems(List<Library.Data.BaseData> Data)
        {
            // Clearing first keeps failures from an earlier call from hiding ChangeGuids in this
            // one.
            UnsavedData.Clear();
            if (Data.Count > 0)
            {
                var EntityMappings = GetConfiguration();
                // A record whose EntityTypeId matches both a mapping target and a generated type
                // is passed to both writers.
                SaveIntegrationData(Data.Where(x => EntityMappings.Select(y => y.MappedEntityGuid).Contains(x.EntityTypeId)).ToList(), EntityMappings);
                SaveDirectImportedData(Data.Where(x => EntityDefinitions.Where(y => y.ImportAsNewDataType).Select(y => DataTypeConverter.ConvertStringToGuidWithGuidType(y.Name, y.ID)).Contains(x.EntityTypeId)).ToList(), EntityDefinitions.Where(y => y.ImportAsNewDataType).ToList());
            }

            // Returns the ChangeGuid of every input record, including records that matched no
            // mapping, except the field records that an error kept from being written back.
            return Data.Except(UnsavedData).Select(x => x.ChangeGuid).ToList();
        }

        /// <summary>
        /// Rebuilds source objects of directly imported types from field records and passes them to
        /// SaveObjects. Records are grouped by EntityId and entity records are ignored; each group
        /// becomes one new instance, and fields missing from the group are filled from the stored
        /// entity. A field that fails adds its incoming records to UnsavedData, and a failure
        /// outside the field loop adds the whole group and logs.
        /// </summary>
        private void SaveDirectImportedData(List<BaseData> DataToSave, List<IntegrationEntityDefinition> EntityDefinitions)
        {
            var module = SystemManager.Container.Resolve<IDataModel>();
            var converter = new DataConverter(module.EmptyTypes, new SerializeHelper());

            var entityGroups = DataToSave.OfType<FieldData>().GroupBy(x => x.EntityId).Select(g => new { Id = g.FirstOrDefault().EntityId, EntityTypeId = g.FirstOrDefault().EntityTypeId, g = g }).ToList();
            var instancesToSave = new List<object>();

            foreach (var group in entityGroups)
            {
                // Finds the definition through the same derived type id that
                // ExtractObjectsFromDirectImport gives its records.
                var definition = EntityDefinitions.Where(x => DataTypeConverter.ConvertStringToGuidWithGuidType(x.Name, x.ID) == group.EntityTypeId).FirstOrDefault();

                if (definition != null)
                {
                    Type t = definition.EntityType;
                    if (t != null)
                    {
                        // Activator needs a parameterless constructor on the source type.
                        var newInstance = Activator.CreateInstance(t);
                        // Includes every non-ID field, even excluded ones and ones without a field
                        // type; a field whose type matches none of the branches below stays at its
                        // default.
                        var otherFields = definition.FieldDefinitions.Where(x => x.FieldType != FieldTypes.IDField).ToList();
                        var IdDefinition = definition.FieldDefinitions.Where(x => x.FieldType == FieldTypes.IDField).FirstOrDefault();

                        if (IdDefinition != null)
                        {
                            try
                            {
                                string fieldName = IdDefinition.Name;
                                // The raw id read on import, where there is one, so that an id
                                // that is not a Guid is set back as it was.
                                newInstance.GetType().GetProperty(fieldName).SetValue(newInstance, TranslatedIDs.ContainsKey(group.Id) ? TranslatedIDs[group.Id] : group.Id, null);

                                // The stored entity supplies values for fields missing from the
                                // group. If there is no stored entity, a missing field throws in
                                // that lookup and is skipped, and nothing is added to UnsavedData
                                // because no incoming record exists for it.
                                var rsItem = module.GetItem(group.Id);
                                RSEntity existingRSEntity = null;
                                if (rsItem != null)
                                    existingRSEntity = converter.UnBoxRSItem(rsItem);

                                foreach (var fieldDefinition in otherFields)
                                {
                                    // Field records are written under the id that GetDefinitions gives.
                                    Guid fieldId = DataTypeConverter.ConvertStringToGuidWithGuidType(fieldDefinition.Name, fieldDefinition.ID);
                                    try
                                    {
                                        FieldData fieldInfo = group.g.Where(x => x.FieldDefinitionId == fieldId).FirstOrDefault();
                                        if (fieldInfo == null)
                                        {
                                            fieldInfo = new FieldData() { DataValue = existingRSEntity.FieldData.Values.Where(y => y.FieldDefinitionId == fieldId).FirstOrDefault().DataValue, DataType = fieldDefinition.ConvertToDataType };
                                        }

                                        string fieldNameTarget = fieldDefinition.Name;

                                        if (fieldDefinition.FieldType == FieldTypes.ValueField || fieldDefinition.FieldType == FieldTypes.CaptionField)
                                        {

                                            // Value and caption fields arrive as serialized
                                            // strings and are deserialized by data type before
                                            // being set.
                                            var value = _serializer.DeserializeObject(fieldInfo.DataType, (string)fieldInfo.DataValue);
                                            newInstance.GetType().GetProperty(fieldNameTarget).SetValue(newInstance, value, null);

                                        }
                                        else if (fieldDefinition.FieldType == FieldTypes.OneToManyReference || fieldDefinition.FieldType == FieldTypes.OneToOneReference)
                                        {
                                            PropertyInfo prop = newInstance.GetType().GetProperty(fieldNameTarget);

                                            // Single references set only the first Guid, as text
                                            // or as a Guid depending on the property type. An
                                            // empty list leaves the property unset, and properties
                                            // of other types are not set.
                                            if (((List<Guid>)fieldInfo.DataValue).Count > 0)
                                            {
                                                if (prop.PropertyType == typeof(string))
                                                {
                                                    prop.SetValue(newInstance, ((List<Guid>)fieldInfo.DataValue).FirstOrDefault().ToString(), null);
                                                }

                                                if (prop.PropertyType == typeof(Guid))
                                                {
                                                    prop.SetValue(newInstance, ((List<Guid>)fieldInfo.DataValue).FirstOrDefault(), null);
                                                }
                                            }
                                        }
                                        else if (fieldDefinition.FieldType == FieldTypes.ManyToOneReference || fieldDefinition.FieldType == FieldTypes.ManyToManyReference)
                                        {
                                            PropertyInfo prop = newInstance.GetType().GetProperty(fieldNameTarget);

                                            // For a string property the Guids are joined with
                                            // commas, so two Guids give "g1,g2"; a List<Guid>
                                            // property gets the list as it is, even when empty.
                                            if (((List<Guid>)fieldInfo.DataValue).Count > 0)
                                            {
                                                if (prop.PropertyType == typeof(string))
                                                {
                                                    prop.SetValue(newInstance, string.Join(",", ((List<Guid>)fieldInfo.DataValue)), null);
                                                }

                                            }
                                            if (prop.PropertyType == typeof(List<Guid>))
                                            {
                                                prop.SetValue(newInstance, fieldInfo.DataValue, null);
                                            }

                                        }
                                    }
                                    catch
                                    {
                                        // Only this field's incoming records are marked unsaved;
                                        // the instance is still saved, with this property at its
                                        // default.
                                        UnsavedData.AddRange(group.g.Where(x => x.FieldDefinitionId == fieldId));
                                    }
                                }

                                instancesToSave.Add(newInstance);
                            }
                            catch (Exception ex)
                            {
                                // Reached when setting the id fails, for example when no property
                                // has that name; the whole entity then counts as unsaved and is
                                // not saved.
                                UnsavedData.AddRange(group.g);
                                this._log.UnhandledException(ex, ComponentCaption);
                            }
                        }
                    }
                }
            }
            // All instances from this call go to SaveObjects in one batch.
            SaveInstances(instancesToSave);
        }

        /// <summary>
        /// Mapping-based counterpart of SaveDirectImportedData. It builds one instance per entity
        /// group of a mapped target type and sets the id and fields either directly from the
        /// records or through export scripts run by PythonHost.Current.
        /// </summary>
        private void SaveIntegrationData(List<BaseData> DataToSave, List<IntegrationEntityMapping> EntityMappings)
        {
            var module = SystemManager.Container.Resolve<IDataModel>();
            var converter = new DataConverter(module.EmptyTypes, new SerializeHelper());

            var entityGroups = DataToSave.OfType<FieldData>().GroupBy(x => x.EntityId).Select(g => new { Id = g.FirstOrDefault().EntityId, EntityTypeId = g.FirstOrDefault().EntityTypeId, g = g }).ToList();
            var instancesToSave = new List<object>();

            foreach (var group in entityGroups)
            {
                // When several mappings share this target type, the first one is used.
                var entityMapping = EntityMappings.Where(x => x.MappedEntityGuid == group.EntityTypeId).FirstOrDefault();

                if (entityMapping != null)
                {
                    Type t = entityMapping.EntityDefinition.EntityType;
                    if (t != null)
                    {
                        var newInstance = Activator.CreateInstance(t);
                        // GetConfiguration stores an empty string instead of a null script, so
                        // this keeps every non-ID mapping it built.
                        var otherFields = entityMapping.FieldMappings.Where(x => x.IDField == false && x.ExportScript != null).ToList();
                        var IdDefinition = entityMapping.FieldMappings.Where(x => x.IDField).FirstOrDefault();

                        if (IdDefinition != null)
                        {
                            try
                            {

                                var rsItem = module.GetItem(group.Id);
                                RSEntity existingRSEntity = null;
                                if (rsItem != null)
                                    existingRSEntity = converter.UnBoxRSItem(rsItem);

                                // Without an export script, the raw id from import is restored
                                // when TranslatedIDs has it, and the Guid is set otherwise. With a
                                // script, the script receives the new instance and the Guid and
                                // sets the id itself.
                                if (IdDefinition.ExportScript == null || IdDefinition.ExportScript == "")
                                {
                                    string fieldName = IdDefinition.FieldDefinition.Name;
                                    newInstance.GetType().GetProperty(fieldName).SetValue(newInstance, TranslatedIDs.ContainsKey(group.Id) ? TranslatedIDs[group.Id] : group.Id, null);
                                }
                                else
                                {
                                    PythonHost.Current.ExecuteExpression(IdDefinition.ExportScript, newInstance, group.Id);

                                }

                                foreach (var fieldMapping in otherFields)
                                {
                                    try
                                    {

                                        FieldData fieldInfo = group.g.Where(x => x.FieldDefinitionId == fieldMapping.MappedFieldGuid).FirstOrDefault();
                                        if (fieldInfo == null)
                                        {
                                            // Missing fields are taken from the stored entity,
                                            // with their data type from the matching column of the
                                            // stored entity's type; without a stored entity the
                                            // lookup fails and the field is skipped.
                                            var field = existingRSEntity.FieldData[fieldMapping.MappedFieldGuid];
                                            var type = SystemManager.DataRepository.DataStore.GetCurrentDefinitions().Where(x => x.ID == existingRSEntity.EntityTypeId).FirstOrDefault().Columns[fieldMapping.MappedFieldGuid];
                                            fieldInfo = new FieldData() { DataValue = field.DataValue, DataType = type.DataType };
                                        }
                                        if (fieldMapping.ExportScript == null || fieldMapping.ExportScript == "")
                                        {
                                            string fieldName = fieldMapping.FieldDefinition.Name;

                                            PropertyInfo prop = newInstance.GetType().GetProperty(fieldName);

                                            // Guid lists go straight to List<Guid> or Guid
                                            // properties; a Guid property gets the first Guid,
                                            // which is Guid.Empty for an empty list. Any other
                                            // non-null value is deserialized from its text, and a
                                            // null value leaves the property unset.
                                            if (fieldInfo.DataValue is List<Guid> && (prop.PropertyType == typeof(List<Guid>) || prop.PropertyType == typeof(Guid)))
                                            {
                                                if (prop.PropertyType == typeof(List<Guid>))
                                                    newInstance.GetType().GetProperty(fieldName).SetValue(newInstance, fieldInfo.DataValue, null);
                                                else
                                                    newInstance.GetType().GetProperty(fieldName).SetValue(newInstance, ((List<Guid>)fieldInfo.DataValue).FirstOrDefault(), null);


                                            }
                                            else if (fieldInfo.DataValue != null)
                                            {
                                                var value = _serializer.DeserializeObject(fieldInfo.DataType, fieldInfo.DataValue.ToString());
                                                newInstance.GetType().GetProperty(fieldName).SetValue(newInstance, value, null);
                                            }
                                        }
                                        else
                                        {
                                            // The script receives the instance and the raw field
                                            // value and is responsible for setting the property.
                                            PythonHost.Current.ExecuteExpression(fieldMapping.ExportScript, newInstance, fieldInfo.DataValue);

                                        }


                                    }
                                    catch
                                    {
                                        // Marks the failed field's incoming records as unsaved;
                                        // the instance is still saved.
                                        UnsavedData.AddRange(group.g.Where(x => x.FieldDefinitionId == fieldMapping.MappedFieldGuid));
                                    }
                                }

                                instancesToSave.Add(newInstance);
                            }
                            catch (Exception ex)
                            {
                                UnsavedData.AddRange(group.g);
                                this._log.UnhandledException(ex, ComponentCaption);
                            }
                        }
                    }
                }
            }
            if (instancesToSave.Count > 0)
            {
                SaveInstances(instancesToSave);
            }
        }

        /// <summary>
        /// Logs before and after calling the subclass's SaveObjects. An exception from SaveObjects
        /// is not caught here or in the save methods above, so it reaches the caller of
        /// SaveDataItems and no ChangeGuids are returned.
        /// </summary>
        private void SaveInstances(List<object> InstancesToSave)
        {
            if (InstancesToSave.Count > 0)
            {
                this.WriteLog("Saving " + InstancesToSave.Count.ToString() + " instances");
                this.SaveObjects(InstancesToSave);
                this.WriteLog("Success");
            }
        }

        /// <summary>
        /// Saves the definitions. At the moment we do not allow new defintions to be saved.
        /// </summary>
        public List<Guid> SaveDefinitionItems(List<BaseDefinition> Definitions)
        {
            var saved = new List<Guid>();

            return saved;
        }

        /// <summary>
        /// Publishes one data type for each definition marked ImportAsNewDataType, with one field
        /// per exported field. Ids are derived from names and ids with DataTypeConverter exactly as
        /// on import, so the records from ExtractObjectsFromDirectImport fall under these
        /// definitions.
        /// </summary>
        public List<BaseDefinition> GetDefinitions()
        {
            var returnList = new List<BaseDefinition>();

            foreach (var entityDefinition in EntityDefinitions.Where(x=>x.ImportAsNewDataType))
            {
                var definition = new EntityDefinition();
                definition.BaseTypeId = DataTypeConverter.ConvertStringToGuidWithGuidType(entityDefinition.Name, entityDefinition.ID);
                definition.Caption = entityDefinition.Name;
                definition.Id = definition.BaseTypeId;
                definition.Published = true;
                definition.Source = ComponentId;
                returnList.Add(definition);

                // Uses the same filter as the import path, minus the ID field, whose value becomes
                // the entity id rather than a field.
                foreach (var fieldDefinition in entityDefinition.FieldDefinitions.Where(x => x.Exclude == false && x.FieldType != Guid.Empty && x.ConvertToDataType != Guid.Empty && x.FieldType != FieldTypes.IDField))
                {
                    // A field named "Caption" gets the caption "Caption_Field". The end point is
                    // named after the field plus "EndPoint" and takes its id from that text
                    // reversed, combined with the target type. Reference flags follow the field
                    // type: ManyReference for ManyToMany and ManyToOne, ManyReferenceEndPoint for
                    // OneToMany and ManyToMany, and IsReference for anything that is not a value
                    // or caption field.
                    returnList.Add(new FieldDefinition()
                    {
                        EntityTypeId = definition.Id,
                        Caption = fieldDefinition.Name != "Caption" ? fieldDefinition.Name : "Caption_Field",
                        DestinationCaption = fieldDefinition.Name + "EndPoint",
                        Id = DataTypeConverter.ConvertStringToGuidWithGuidType(fieldDefinition.Name, fieldDefinition.ID),
                        EndPointId = DataTypeConverter.ConvertStringToGuidWithGuidType(DataTypeConverter.Reverse(fieldDefinition.Name + "EndPoint"), fieldDefinition.ConvertToDataType),
                        DataTypeId = fieldDefinition.ConvertToDataType,
                        IsCaption = fieldDefinition.FieldType == FieldTypes.CaptionField,
                        AutoGenerateField = true,
                        Published = true,
                        ManyReference = fieldDefinition.FieldType == FieldTypes.ManyToManyReference || fieldDefinition.FieldType == FieldTypes.ManyToOneReference,
                        ManyReferenceEndPoint = fieldDefinition.FieldType == FieldTypes.OneToManyReference || fieldDefinition.FieldType == FieldTypes.ManyToManyReference,
                        IsReference = !(fieldDefinition.FieldType == FieldTypes.ValueField || fieldDefinition.FieldType == FieldTypes.CaptionField),
                        AutoGenerateFieldEndPoint = true
                    });
                }
            }

            return returnList;
        }

        /// <summary>
        /// Returns the value of the first setting with that name, or an empty string when there is
        /// none.
        /// </summary>
        public string GetSettingsValue(string SettingName)
        {
            var setting = Settings.Where(x => x.SettingName == SettingName).FirstOrDefault();
            if (setting != null)
            {
                return setting.Value;
            }
            else
                return "";
        }
        /// <summary>
        /// Stores the system manager, its container and log, the settings and the installation id.
        /// Subclasses that override this need to call the base version, because the data and save
        /// methods read these fields.
        /// </summary>
        public virtual void InitializeComponent(ISystemManager system, List<ComponentSetting> settings, long InstallationID)
        {
            this.InstallationID = InstallationID;
            this._log = system.Log;
            this.BaseDirectory = system.GetBaseDirectory();
            this.Settings = settings;
            SystemManager = system;
            _container = system.Container;



        }

        /// <summary>
        /// Load manually made changes to the Field/Entity definitions. Now only supporting "AllowAsNewDataType", "ConvertToDataType", "FieldType", "Exclude"
        /// </summary>
        public void InitializeDefinitions(List<RSEntity> CurrentModel)
        {
            // Stored definition records of both kinds, matched by id against the current
            // EntityDefinitions and their field definitions; those carry the same ids as the
            // records GenerateSettingsEntities produced.
            var objects = CurrentModel.Where(x => x.EntityTypeId == IntegrationTypes.IntegrationEntityDefinition || x.EntityTypeId == IntegrationTypes.IntegrationFieldDefinition).ToList();
            foreach (var importDefinition in EntityDefinitions)
            {
                var rsObject = objects.Where(x => x.Id == importDefinition.ID).FirstOrDefault();

                if (rsObject != null)
                {
                    // Overrides apply only to definitions whose stored flag field parses as true.
                    // A definition without it keeps ImportAsNewDataType unchanged, and its fields
                    // get no overrides.
                    var AllowAsNewDataTypeField = rsObject.FieldData.Values.Where(x => x.FieldDefinitionId == Guid.Parse("a30e10dc-2d50-487b-b620-64b372153d31")).FirstOrDefault(); // allow as new datatype - Only for entity definitions...


                    if (AllowAsNewDataTypeField != null)
                    {
                        try
                        {

                            // A null or empty value is ignored. A value that bool.Parse rejects
                            // throws, and the outer catch then skips every override for this
                            // definition.
                            if ((AllowAsNewDataTypeField.DataValue ?? "").ToString() != "")
                            {
                                if (bool.Parse(AllowAsNewDataTypeField.DataValue.ToString()))
                                {
                                    importDefinition.ImportAsNewDataType = true;

                                    foreach (var field in importDefinition.FieldDefinitions)
                                    {
                                        var rsField = objects.Where(x => x.Id == field.ID).FirstOrDefault();

                                        if (rsField != null)
                                        {
                                            try
                                            {
                                                // Each override read here is a reference field whose
                                                // first Guid is taken. An empty list gives
                                                // Guid.Empty, which the export filters in
                                                // GetDefinitions and ExtractObjectsFromDirectImport
                                                // treat as unset.
                                                var ConvertToTypeField = rsField.FieldData.Values.Where(x => x.FieldDefinitionId == Guid.Parse("10eb1b7b-77c6-4b57-9afe-f340bf96b05a")).FirstOrDefault(); // convert to type
                                                if (ConvertToTypeField != null)
                                                    field.ConvertToDataType = ((List<Guid>)ConvertToTypeField.DataValue).FirstOrDefault();

                                                var FieldTypeField = rsField.FieldData.Values.Where(x => x.FieldDefinitionId == Guid.Parse("8539c1b4-d2bf-44f8-a0f7-bae47697eeb7")).FirstOrDefault(); // FieldType/propertytype

                                                if (FieldTypeField != null)
                                                    field.FieldType = ((List<Guid>)FieldTypeField.DataValue).FirstOrDefault();

                                                var ExcludeField = rsField.FieldData.Values.Where(x => x.FieldDefinitionId == Guid.Parse("3b445713-a209-4237-aaca-90cc3db58c4f")).FirstOrDefault();

                                                // Exclude is set only from a non-empty value. A
                                                // failure on any of these three reads drops the rest
                                                // of this field's overrides but leaves other fields
                                                // alone.
                                                if (ExcludeField != null && (ExcludeField.DataValue ?? "").ToString() != "")
                                                {
                                                    field.Exclude = bool.Parse(ExcludeField.DataValue.ToString());
                                                }
                                            }
                                            catch
                                            {

                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {

                        }
                    }
                }
            }
        }

        public List<BaseData> GetAllDataItemsOfEntityType(List<Guid> entityTypeIDs, List<Guid> valueFieldDefinitionIDs, List<Guid> referenceFieldDefinitionIDs, List<Guid> remoteReferenceFieldDefinitions)
        {
            return new List<BaseData>();
        }

        #endregion

        #region Outside types
        /// <summary>
        /// Implemented by the subclass: returns the source instances for the given definition ids,
        /// which GetAllData builds from DataTypeConverter.GetGuid of each type.
        /// </summary>
        public abstract List<object> GetAllItemsOfType(List<Guid> TypeGuids);
        /// <summary>
        /// Source types to expose; their public properties become field definitions in
        /// GenerateSettingsEntities.
        /// </summary>
        public abstract List<Type> GetAllTypes();

        #endregion
        private class FlatReference
        {
            public Guid EntityID { get; set; }
            public Guid ReferenceID { get; set; }
            public Guid FieldID { get; set; }
        }
    }
}
