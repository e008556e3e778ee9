// Stand-in for the Revit API (not Revit's code): writes the document's objects field by field as
// JSON, for saving files and for transaction snapshots, and reads them back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    internal static class ModelSerializer
    {
        private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, List<FieldInfo>> Fields = new();
        private static readonly Assembly Own = typeof(ModelSerializer).Assembly;

        private static List<FieldInfo> FieldsOf(Type t)
        {
            lock (Fields)
            {
                if (Fields.TryGetValue(t, out var list)) return list;
                list = new List<FieldInfo>();
                for (var x = t; x != null && x != typeof(object); x = x.BaseType)
                    list.AddRange(x.GetFields(Inst).Where(f => !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)));
                return Fields[t] = list;
            }
        }

        public static JsonNode Serialize(object o)
        {
            switch (o)
            {
                case null: return null;
                case string s: return JsonValue.Create(s);
                case bool b: return JsonValue.Create(b);
                case int i: return JsonValue.Create(i);
                case long l: return JsonValue.Create(l);
                case double d: return double.IsFinite(d) ? JsonValue.Create(d) : JsonValue.Create(d.ToString(CultureInfo.InvariantCulture));
                case Enum e: return JsonValue.Create(Convert.ToInt64(e));
                case byte or sbyte or short or ushort or uint or char: return JsonValue.Create(Convert.ToInt64(o));
                case float f: return Serialize((double)f);
                case Guid g: return JsonValue.Create(g.ToString());
                case Type t: return JsonValue.Create(t.AssemblyQualifiedName);
                case IDictionary dict:
                {
                    var obj = new JsonObject();
                    foreach (DictionaryEntry kv in dict) obj[Convert.ToString(kv.Key, CultureInfo.InvariantCulture)] = Serialize(kv.Value);
                    return obj;
                }
                case IList list:
                {
                    var arr = new JsonArray();
                    foreach (var x in list) arr.Add(Serialize(x));
                    return arr;
                }
            }
            var type = o.GetType();
            var node = new JsonObject { ["$t"] = type.Assembly == Own ? type.FullName : type.AssemblyQualifiedName };
            foreach (var f in FieldsOf(type)) node[f.Name] = Serialize(f.GetValue(o));
            return node;
        }

        public static object Deserialize(JsonNode node, Type declared, Dictionary<long, Element> reuse = null)
        {
            if (node == null) return null;
            if (declared == typeof(string)) return node.GetValue<string>();
            if (declared == typeof(bool)) return node.GetValue<bool>();
            if (declared == typeof(int)) return node.GetValue<int>();
            if (declared == typeof(long)) return node.GetValue<long>();
            if (declared == typeof(double))
                return node.GetValueKind() == System.Text.Json.JsonValueKind.String
                    ? double.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture) : node.GetValue<double>();
            if (declared == typeof(float)) return (float)(double)Deserialize(node, typeof(double));
            if (declared.IsPrimitive) return Convert.ChangeType(node.GetValue<long>(), declared, CultureInfo.InvariantCulture);
            if (declared.IsEnum) return Enum.ToObject(declared, node.GetValue<long>());
            if (declared == typeof(Guid)) return Guid.Parse(node.GetValue<string>());
            if (declared == typeof(Type)) return Type.GetType(node.GetValue<string>());
            if (Nullable.GetUnderlyingType(declared) is Type under) return Deserialize(node, under, reuse);
            if (declared.IsArray)
            {
                var items = node.AsArray();
                var arr = Array.CreateInstance(declared.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++) arr.SetValue(Deserialize(items[i], declared.GetElementType(), reuse), i);
                return arr;
            }
            if (declared.IsGenericType && declared.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(declared);
                foreach (var x in node.AsArray()) list.Add(Deserialize(x, declared.GetGenericArguments()[0], reuse));
                return list;
            }
            if (declared.IsGenericType && declared.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var dict = (IDictionary)Activator.CreateInstance(declared);
                var args = declared.GetGenericArguments();
                foreach (var kv in node.AsObject())
                    dict[Convert.ChangeType(kv.Key, args[0], CultureInfo.InvariantCulture)] = Deserialize(kv.Value, args[1], reuse);
                return dict;
            }
            var obj = node.AsObject();
            var name = (string)obj["$t"];
            var type = Own.GetType(name) ?? Type.GetType(name) ?? throw new InvalidCastException("Unknown type " + name);
            object target = null;
            if (reuse != null && typeof(Element).IsAssignableFrom(type) && obj["IdValue"] is JsonNode idNode
                && reuse.TryGetValue(idNode.GetValue<long>(), out var old) && old.GetType() == type)
                target = old;
            target ??= RuntimeHelpers.GetUninitializedObject(type);
            Fill(target, obj, reuse);
            return target;
        }

        /// <summary>Sets every stored field of an existing object from a node.</summary>
        public static void Populate(object target, JsonNode node, Dictionary<long, Element> reuse) => Fill(target, node.AsObject(), reuse);

        private static void Fill(object target, JsonObject obj, Dictionary<long, Element> reuse)
        {
            foreach (var f in FieldsOf(target.GetType()))
                if (obj.TryGetPropertyValue(f.Name, out var v)) f.SetValue(target, Deserialize(v, f.FieldType, reuse));
            // fields the object never had in the file keep their initial value
            foreach (var f in FieldsOf(target.GetType()).Where(f => !obj.ContainsKey(f.Name) && f.GetValue(target) == null && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>)))
                f.SetValue(target, Activator.CreateInstance(f.FieldType));
        }

        public static T Clone<T>(T o) where T : class => (T)Deserialize(Serialize(o), o.GetType());
    }
}
