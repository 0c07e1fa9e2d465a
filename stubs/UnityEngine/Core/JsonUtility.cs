// Stand-in for UnityEngine's JsonUtility (host engine, not rebuilt): real JSON through Newtonsoft.Json with
// Unity's field rules: public fields and [SerializeField] private ones (base class first), no properties,
// no dictionaries, [Serializable] nested classes written as objects even when null, null arrays/lists as
// [], null strings as "", Object references as {"instanceID":n}; reading fills only the fields present.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
            MaxDepth = 64,
            FloatFormatHandling = FloatFormatHandling.Symbol,
            Culture = System.Globalization.CultureInfo.InvariantCulture
        };

        [ThreadStatic] private static JsonWriter current;

        /// <summary>
        /// Unity's JsonUtility also has ToJson(object) without prettyPrint, and FromJsonOverwrite,
        /// and this class has neither.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            Type t = obj.GetType();
            if (t.IsPrimitive || obj is string || t.IsArray || obj is IList) return "{}";
            var serializer = JsonSerializer.Create(Settings);
            JsonWriter outer = current;
            try
            {
                using (var sw = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture))
                using (var writer = new JsonTextWriter(sw))
                {
                    current = writer;
                    writer.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                    writer.Indentation = 4;
                    serializer.Serialize(writer, obj);
                    writer.Flush();
                    return sw.ToString();
                }
            }
            finally
            {
                current = outer;
            }
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + "'.");
            object target = Cloner.CreateDefault(type);
            // Malformed JSON surfaces here as a Newtonsoft.Json exception, while Unity throws an
            // ArgumentException carrying a parse-error message.
            JsonConvert.PopulateObject(json, target, Settings);
            FillDefaults(target, 0);
            return target;
        }

        private static int Depth()
        {
            string path = current?.Path ?? string.Empty;
            return path.Length == 0 ? 0 : path.Count(ch => ch == '.' || ch == '[') + 1;
        }

        // Unity's serializer has no nulls for strings, arrays, lists and serializable classes.
        private static object Default(Type type)
        {
            if (type == typeof(string)) return string.Empty;
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsClass && !typeof(Object).IsAssignableFrom(type)) return Cloner.CreateDefault(type);
            return null;
        }

        private static void FillDefaults(object target, int depth)
        {
            if (target == null || depth > 10 || target is Object && depth > 0) return;
            for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.FieldType.IsValueType || !Cloner.Serialized(f)) continue;
                    if (typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                    object value = f.GetValue(target);
                    if (value == null && depth < 10)
                    {
                        value = Default(f.FieldType);
                        f.SetValue(target, value);
                    }
                    if (value != null && !(value is string) && !(value is IList)) FillDefaults(value, depth + 1);
                }
            }
        }

        private sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var chain = new List<Type>();
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                var members = new List<MemberInfo>();
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Readonly fields pass this filter, so ToJson writes them (reading skips
                        // them because they are not writable), while Unity's serializer leaves
                        // readonly fields out entirely.
                        if (f.IsNotSerialized || f.IsLiteral) continue;
                        if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && f.GetCustomAttribute<SerializeReference>() == null) continue;
                        if (!Cloner.SerializableType(f.FieldType)) continue;
                        if (members.Any(m => m.Name == f.Name)) continue;
                        members.Add(f);
                    }
                }
                return members;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (contract.DefaultCreator == null || contract.DefaultCreatorNonPublic)
                    contract.DefaultCreator = () => Cloner.CreateDefault(objectType);
                return contract;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                var field = (FieldInfo)member;
                property.Readable = true;
                property.Writable = !field.IsInitOnly;
                property.ValueProvider = new DefaultingValueProvider(property.ValueProvider, field.FieldType);
                Type element = field.FieldType.IsArray ? field.FieldType.GetElementType()
                    : field.FieldType.IsGenericType ? field.FieldType.GetGenericArguments()[0] : null;
                if (typeof(Object).IsAssignableFrom(field.FieldType)) property.Converter = ObjectReferenceConverter.Instance;
                else if (element != null && typeof(Object).IsAssignableFrom(element)) property.ItemConverter = ObjectReferenceConverter.Instance;
                return property;
            }

            protected override JsonContract CreateContract(Type objectType)
            {
                if (objectType.IsEnum) return CreatePrimitiveContract(objectType);
                return base.CreateContract(objectType);
            }
        }

        private sealed class DefaultingValueProvider : IValueProvider
        {
            private readonly IValueProvider inner;
            private readonly Type type;

            internal DefaultingValueProvider(IValueProvider inner, Type type)
            {
                this.inner = inner;
                this.type = type;
            }

            public void SetValue(object target, object value) => inner.SetValue(target, value);

            public object GetValue(object target)
            {
                object value = inner.GetValue(target);
                if (value != null || typeof(Object).IsAssignableFrom(type)) return value;
                if (type != typeof(string) && !type.IsArray && Depth() >= 10) return null;
                return Default(type);
            }
        }

        private sealed class ObjectReferenceConverter : JsonConverter
        {
            internal static readonly ObjectReferenceConverter Instance = new ObjectReferenceConverter();

            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(value is Object o && o ? o.GetInstanceID() : 0);
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var token = Newtonsoft.Json.Linq.JToken.Load(reader);
                int id = token.Type == Newtonsoft.Json.Linq.JTokenType.Object ? (int?)token["instanceID"] ?? 0 : 0;
                if (id == 0) return null;
                return Object.FindAll<Object>(true).FirstOrDefault(o => o.GetInstanceID() == id && objectType.IsInstanceOfType(o));
            }
        }
    }
}
