// Stand-in for the Unity engine: PlayerPrefs kept in a file under persistentDataPath, and JsonUtility handed on to
// Newtonsoft.Json with Unity's rules (fields only, public or [SerializeField], enums as numbers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = File.Exists(FilePath)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
                return values;
            }
        }

        /// <summary>Forgets the cached values so that the next read comes from the file.</summary>
        internal static void Reload() => values = null;

        public static bool HasKey(string k) => Values.ContainsKey(k);
        public static string GetString(string k) => Values.TryGetValue(k, out string v) ? v : string.Empty;
        public static void SetString(string k, string v) => Values[k] = v;
        /// <summary>
        /// Only this call writes the file, whereas Unity also saves PlayerPrefs by itself when the
        /// application quits; values set here without Save are lost on a Reload.
        /// </summary>
        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
    }

    public static class JsonUtility
    {
        private sealed class UnityFields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                var members = new List<MemberInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsDefined(typeof(NonSerializedAttribute), false) || field.IsInitOnly || typeof(Object).IsAssignableFrom(field.FieldType)) continue;
                        if (field.IsPublic || field.IsDefined(typeof(SerializeField), false)) members.Add(field);
                    }
                }

                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (contract.DefaultCreator == null && !objectType.IsAbstract)
                    contract.DefaultCreator = () => Activator.CreateInstance(objectType, true);
                return contract;
            }
        }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFields(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        public static string ToJson(object o) => o == null ? "" : JsonConvert.SerializeObject(o, Settings);
        public static string ToJson(object o, bool prettyPrint) =>
            o == null ? "" : JsonConvert.SerializeObject(o, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
        public static void FromJsonOverwrite(string json, object target) => JsonConvert.PopulateObject(json, target, Settings);
    }
}
