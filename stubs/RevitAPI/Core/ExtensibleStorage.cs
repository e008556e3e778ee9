// Stand-in for the Revit API (not Revit's code): extensible storage schemas and entities kept on
// elements (string fields only, the kind the add-in writes).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    internal partial class SchemaData
    {
        internal string Guid;
        internal string Name;
        /// <summary>
        /// Read and write levels are stored but never checked in this stub; Revit enforces them and
        /// refuses access to Vendor or Application schemas from other vendors or add-ins.
        /// </summary>
        internal AccessLevel Read = AccessLevel.Public, Write = AccessLevel.Public;
        internal List<string> FieldNames = new List<string>();
        internal List<string> FieldTypes = new List<string>();
    }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();
        internal readonly SchemaData Data;
        internal Schema(SchemaData data) { Data = data; }

        public Guid GUID => Guid.Parse(Data.Guid);
        public string SchemaName => Data.Name;
        public Field GetField(string name) => Data.FieldNames.Contains(name) ? new Field(this, name) : null;
        public IList<Field> ListFields() => Data.FieldNames.Select(n => new Field(this, n)).ToList();

        public static Schema Lookup(Guid guid) { lock (Registry) return Registry.TryGetValue(guid, out var s) ? s : null; }
        public static IList<Schema> ListSchemas() { lock (Registry) return Registry.Values.ToList(); }

        /// <summary>Schemas stored in an opened file become known to the session, as new ones do.</summary>
        internal static Schema Register(SchemaData data)
        {
            lock (Registry)
            {
                var g = Guid.Parse(data.Guid);
                if (!Registry.TryGetValue(g, out var s)) Registry[g] = s = new Schema(data);
                return s;
            }
        }
    }

    public partial class Field
    {
        internal readonly Schema Owner; internal readonly string FieldName;
        internal Field(Schema s, string n) { Owner = s; FieldName = n; }
        
        public Schema Schema => Owner;
    }

    public partial class SchemaBuilder
    {
        private readonly SchemaData _data;
        public SchemaBuilder(Guid guid)
        {
            if (Schema.Lookup(guid) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A schema with this GUID exists already.");
            _data = new SchemaData { Guid = guid.ToString() };
        }
        public SchemaBuilder SetReadAccessLevel(AccessLevel l) { _data.Read = l; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel l) { _data.Write = l; return this; }
        public SchemaBuilder SetSchemaName(string name)
        {
            if (string.IsNullOrEmpty(name) || !char.IsLetter(name[0]) || !name.All(char.IsLetterOrDigit))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A schema name is letters and digits, starting with a letter.");
            _data.Name = name; return this;
        }
        public FieldBuilder AddSimpleField(string name, Type type)
        {
            if (_data.FieldNames.Contains(name)) throw new Autodesk.Revit.Exceptions.ArgumentException($"Field {name} exists already.");
            // Revit also takes other simple field types, such as bool, int, double, Guid,
            // ElementId and XYZ.
            if (type != typeof(string)) throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in keeps string fields only.");
            _data.FieldNames.Add(name); _data.FieldTypes.Add(type.FullName);
            return new FieldBuilder();
        }
        public Schema Finish()
        {
            if (_data.Name == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has no name.");
            return Schema.Register(_data);
        }
    }

    public partial class FieldBuilder { }

    public partial class Entity
    {
        internal readonly Schema Schema;
        internal readonly EntityData Data;
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; Data = new EntityData { SchemaGuid = schema.Data.Guid }; }
        internal Entity(Schema schema, EntityData data) { Schema = schema; Data = data.Copy(); }

        public bool IsValid() => Schema != null;
        public Schema GetSchema() => Schema;

        public void Set<T>(string fieldName, T value)
        {
            Check(fieldName);
            Data.Values[fieldName] = value as string ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The field holds a string.");
        }
        public void Set<T>(Field field, T value) => Set(field.FieldName, value);
        public T Get<T>(string fieldName)
        {
            Check(fieldName);
            return Data.Values.TryGetValue(fieldName, out var v) ? (T)(object)v : default;
        }
        public T Get<T>(Field field) => Get<T>(field.FieldName);

        private void Check(string fieldName)
        {
            if (Schema == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            if (!Schema.Data.FieldNames.Contains(fieldName)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The schema has no field {fieldName}.");
        }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>An entity's values as kept on the element.</summary>
    internal partial class EntityData
    {
        internal string SchemaGuid;
        internal Dictionary<string, string> Values = new Dictionary<string, string>();
        internal EntityData Copy() => new EntityData { SchemaGuid = SchemaGuid, Values = new Dictionary<string, string>(Values) };
    }
}
