// Stand-in for UnityEngine.JsonUtility, written for this project: public and [SerializeField]
// fields of [Serializable] types, read and written through System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint = false)
        {
            if (obj == null) return string.Empty;
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint }))
            {
                WriteObject(writer, obj);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>Throws <see cref="ArgumentException"/> when the text is not JSON or a value does not fit its field, as Unity does.</summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                // Any T is read, including a bare array or list, whereas Unity's FromJson accepts
                // only a JSON object at the top level.
                return (T)Read(document.RootElement, typeof(T));
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is OverflowException)
            {
                throw new ArgumentException("JSON value does not fit its field: " + e.Message, e);
            }
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            // This reflection call does not return private [SerializeField] fields declared in a
            // base class, so they are neither written nor read, whereas Unity serializes them.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.IsInitOnly || field.IsNotSerialized) continue;
                if (field.IsPublic || field.IsDefined(typeof(SerializeField), false)) yield return field;
            }
        }

        static void WriteObject(Utf8JsonWriter writer, object obj)
        {
            writer.WriteStartObject();
            foreach (FieldInfo field in Fields(obj.GetType()))
            {
                writer.WritePropertyName(field.Name);
                WriteValue(writer, field.GetValue(obj), field.FieldType);
            }
            writer.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter writer, object value, Type type)
        {
            if (type == typeof(string)) writer.WriteStringValue((string)value ?? string.Empty);
            else if (type == typeof(bool)) writer.WriteBooleanValue((bool)value);
            else if (type.IsEnum) writer.WriteNumberValue(Convert.ToInt64(value));
            else if (type == typeof(float)) writer.WriteNumberValue((float)value);
            else if (type == typeof(double)) writer.WriteNumberValue((double)value);
            else if (type.IsPrimitive) writer.WriteNumberValue(Convert.ToInt64(value));
            else if (ElementType(type) is Type element)
            {
                writer.WriteStartArray();
                if (value != null)
                {
                    foreach (object item in (IEnumerable)value) WriteValue(writer, item, element);
                }
                writer.WriteEndArray();
            }
            else WriteObject(writer, value ?? Activator.CreateInstance(type, true));
        }

        static Type ElementType(Type type)
        {
            if (type.IsArray) return type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return null;
        }

        static object Read(JsonElement element, Type type)
        {
            if (type == typeof(string)) return element.ValueKind == JsonValueKind.Null ? null : element.GetString();
            if (type == typeof(bool)) return element.GetBoolean();
            if (type.IsEnum) return Enum.ToObject(type, element.GetInt64());
            if (type == typeof(float)) return element.GetSingle();
            if (type == typeof(double)) return element.GetDouble();
            if (type.IsPrimitive) return Convert.ChangeType(element.GetInt64(), type);
            if (ElementType(type) is Type elementType)
            {
                var items = new List<object>();
                foreach (JsonElement item in element.EnumerateArray()) items.Add(Read(item, elementType));
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(elementType, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(item);
                return list;
            }
            if (element.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException(type.Name + " expects an object");
            }
            object result = Activator.CreateInstance(type, true);
            foreach (FieldInfo field in Fields(type))
            {
                if (element.TryGetProperty(field.Name, out JsonElement value)) field.SetValue(result, Read(value, field.FieldType));
            }
            return result;
        }
    }
}
