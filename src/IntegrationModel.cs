/*
 * Plain data holders that the connector's configuration is read into, plus the fixed ids that name
 * the stored configuration records and the field types a user can pick. An entity definition holds
 * its field definitions. An entity mapping points at one entity definition and one host data type,
 * and holds field mappings; each field mapping points at one field definition and one host column.
 * The IntegrationTypes ids are the entity type ids and field ids of the records that Host in the
 * example builds and stores, and the FieldTypes ids are the values a field override can name.
 */
using System;
using System.Collections.Generic;

namespace Component
{
    /// <summary>An outside type as published by the connector, with the user's overrides.</summary>
    public class IntegrationEntityDefinition
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The .NET type itself; the tests compare it with typeof(Person) on a mapping read back
        /// from the stored records.
        /// </summary>
        public Type EntityType { get; set; }
        public List<IntegrationFieldDefinition> FieldDefinitions { get; set; }
        public bool ImportAsNewDataType { get; set; }
    }

    /// <summary>A public property of an outside type, with the user's overrides.</summary>
    public class IntegrationFieldDefinition
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }
        public Guid FieldType { get; set; }
        public bool Exclude { get; set; }
        public Guid ConvertToDataType { get; set; }
    }

    /// <summary>Maps an outside type to a host data type.</summary>
    public class IntegrationEntityMapping
    {
        public Guid ID { get; set; }
        /// <summary>
        /// A Python expression over the bound items whose resulting list is what gets converted; in
        /// the example, a list comprehension that drops persons whose name starts with "test".
        /// </summary>
        public string FilterScript { get; set; }
        /// <summary>
        /// The id of the host data type the outside type is converted into, Host.Employee in the
        /// example.
        /// </summary>
        public Guid MappedEntityGuid { get; set; }
        public IntegrationEntityDefinition EntityDefinition { get; set; }
        /// <summary>
        /// One per mapped property; the ID field is among them, with no column of its own in the
        /// example.
        /// </summary>
        public List<IntegrationFieldMapping> FieldMappings { get; set; }
    }

    /// <summary>Maps a property of an outside type to a column of a host data type.</summary>
    public class IntegrationFieldMapping
    {
        public Guid ID { get; set; }
        /// <summary>
        /// Python run with item bound to the outside object and value bound to the stored value, as
        /// in "item.DepartmentId = value[0]", which sets a plain Guid from a one-element reference
        /// list.
        /// </summary>
        public string ExportScript { get; set; }
        /// <summary>
        /// Marks the property that identifies the object; one test uses Name, a string, as the ID
        /// field instead of Id.
        /// </summary>
        public bool IDField { get; set; }
        /// <summary>
        /// A Python expression over item whose result is what gets imported, as in
        /// "item.Name.title()".
        /// </summary>
        public string ImportScript { get; set; }
        /// <summary>
        /// The id of the host column; Guid.Empty in the example for the ID field, which maps to no
        /// column.
        /// </summary>
        public Guid MappedFieldGuid { get; set; }
        public IntegrationFieldDefinition FieldDefinition { get; set; }
    }

    /// <summary>Ids of the four configuration data types and of their fields.</summary>
    public static class IntegrationTypes
    {
        /// <summary>
        /// Entity type ids of the four kinds of configuration record.
        /// </summary>
        public static readonly Guid IntegrationEntityDefinition = new Guid("3f7cc078-578e-4160-90ec-10bb97b8ae83");
        public static readonly Guid IntegrationFieldDefinition = new Guid("aa082364-274e-4011-918a-d407a7bb32ca");
        public static readonly Guid IntegrationEntityMapping = new Guid("fe1955f1-65e1-4236-ba52-b32b06e3772a");
        public static readonly Guid IntegrationFieldMapping = new Guid("68b3558a-bf30-47a8-a8b1-93bdeb6fe708");
        /// <summary>
        /// Field ids, each prefixed with the record type it belongs to; the reference-shaped ones
        /// hold one-element Guid lists in the records that the example and the connector build.
        /// </summary>
        public static readonly Guid IntegrationEntityDefinition_Name = new Guid("925f2f70-2b42-48b1-bff7-f9b39a1b268b");
        public static readonly Guid IntegrationEntityDefinition_SourceComponent = new Guid("dee44096-49e0-417c-8300-5804d7498b4b");
        public static readonly Guid IntegrationEntityDefinition_IntegrationFields = new Guid("cab70c8e-5947-4457-b9db-943c8e0c2197");
        public static readonly Guid IntegrationFieldDefinition_Name = new Guid("d1642be3-cb82-4260-901e-f676dc84f389");
        public static readonly Guid IntegrationFieldDefinition_DataType = new Guid("8b78bc87-ea17-4452-8666-ca373c5980a2");
        public static readonly Guid IntegrationFieldDefinition_IntegrationEntity = new Guid("d8fb19cf-5826-44cd-bc81-3f02d09cce7a");
        public static readonly Guid IntegrationFieldDefinition_SourceComponent = new Guid("cf961abe-b605-487c-bcff-f0b65e589924");
        public static readonly Guid IntegrationEntityMapping_FilterScript = new Guid("7f703e07-b7f6-4d8a-9242-4f78c079504c");
        public static readonly Guid IntegrationEntityMapping_ConvertToType = new Guid("27d0c859-a5b9-4671-bb7a-ecc0c0aa3182");
        public static readonly Guid IntegrationEntityMapping_IntegrationEntityDefinition = new Guid("614522dc-90a8-477a-8e7d-59341e25f45e");
        public static readonly Guid IntegrationFieldMapping_ExportScript = new Guid("3c270e14-adb3-46a5-8183-2eb0dbfde207");
        public static readonly Guid IntegrationFieldMapping_IDField = new Guid("9d49b3f5-a4b4-4bc9-a243-2074a7238c00");
        public static readonly Guid IntegrationFieldMapping_ImportScript = new Guid("9dd50927-cff7-4786-a480-052a548b4b3a");
        public static readonly Guid IntegrationFieldMapping_ConvertToField = new Guid("e78aa8a8-89ee-4a70-b49e-166a0e06f2e2");
        public static readonly Guid IntegrationFieldMapping_IntegrationFieldDefinition = new Guid("dc26089a-0382-4fbb-9640-b19d13a1f3f9");
        public static readonly Guid IntegrationFieldMapping_IntegrationEntityMapping = new Guid("c7b8229d-eaf9-4ef3-b443-4c1ac1011d3d");
    }

    /// <summary>The field types a user can give a field definition.</summary>
    public static class FieldTypes
    {
        /// <summary>
        /// Values for a field override's FieldType. In the tests, CaptionField yields IsCaption,
        /// and ManyToManyReference yields IsReference, ManyReference and ManyReferenceEndPoint on
        /// the resulting field definition.
        /// </summary>
        public static readonly Guid IDField = new Guid("903f0e34-5a08-4e5d-b786-da7b0f64e347");
        public static readonly Guid ValueField = new Guid("f424c3e6-d462-4a5d-9708-b01e951f6298");
        public static readonly Guid CaptionField = new Guid("d7435889-92c8-4699-a13d-4b20e7693479");
        public static readonly Guid OneToOneReference = new Guid("4b9c37c7-fba3-4158-8b34-913364b2ea38");
        public static readonly Guid OneToManyReference = new Guid("c6e96370-f356-45dd-8ae9-8a2713458960");
        public static readonly Guid ManyToOneReference = new Guid("4ee0a8a5-78ff-45dc-b8db-966e71883531");
        public static readonly Guid ManyToManyReference = new Guid("38282afd-3f97-4c8b-8a0e-7125b496eccb");
    }
}
