// Stand-in for the host framework's data proxy: unboxes stored items, serializes values and
// derives Guids (the real framework can't be had here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ALNEVIO.RSProduction.Framework.Data.Model;
using Newtonsoft.Json;

namespace Library.DataProxy
{
    public class DataConverter
    {
        public DataConverter(List<Guid> emptyTypes, Helpers.SerializeHelper serializer)
        {
        }

        public List<RSEntity> UnBoxItemsToList(IEnumerable<RSItem> items)
        {
            return items.Select(UnBoxRSItem).ToList();
        }

        public RSEntity UnBoxRSItem(RSItem item)
        {
            return new RSEntity { Id = item.Id, EntityTypeId = item.EntityTypeId, FieldData = new Dictionary<Guid, Library.Data.FieldData>(item.Fields) };
        }
    }
}

namespace Library.DataProxy.Helpers
{
    /// <summary>
    /// Values travel as JSON. A data type id is DataTypeConverter.GetGuid of a .NET type; the
    /// simple types below are read back as that type, any other id as plain JSON.
    /// </summary>
    public class SerializeHelper
    {
        static readonly Type[] KnownTypes = { typeof(string), typeof(int), typeof(long), typeof(double), typeof(decimal), typeof(bool), typeof(DateTime), typeof(Guid) };

        public string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public object DeserializeObject(Guid dataType, string json)
        {
            var type = KnownTypes.FirstOrDefault(t => DataTypeConverter.GetGuid(t) == dataType);
            return type == null ? JsonConvert.DeserializeObject(json) : JsonConvert.DeserializeObject(json, type);
        }
    }

    public static class DataTypeConverter
    {
        /// <summary>A name-based Guid: the same text and type always give the same Guid.</summary>
        public static Guid ConvertStringToGuidWithGuidType(string value, Guid type)
        {
            using (var sha = SHA1.Create())
            {
                var hash = sha.ComputeHash(type.ToByteArray().Concat(Encoding.UTF8.GetBytes(value)).ToArray());
                return new Guid(hash.Take(16).ToArray());
            }
        }

        /// <summary>Derived from the full name; Type.GUID is empty under Mono without a [Guid] attribute.</summary>
        public static Guid GetGuid(Type type)
        {
            return ConvertStringToGuidWithGuidType(type.FullName, Guid.Empty);
        }

        public static string Reverse(string value)
        {
            return new string(value.Reverse().ToArray());
        }
    }
}
