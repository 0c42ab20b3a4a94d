// Stand-in for the Windows Runtime application data store (Windows.Storage.ApplicationData) on Linux:
// local settings live in <package folder>/LocalSettings.json, each value with its type name so that
// it reads back as the same type (e.g. an int as a boxed int), also in another process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        private ApplicationData(string settingsFile)
        {
            LocalSettings = new ApplicationDataContainer(new ApplicationDataContainerSettings(settingsFile));
        }

        /// <summary>The data of this process's package, read fresh from disk.</summary>
        /// <exception cref="InvalidOperationException">The process has no package identity.</exception>
        public static ApplicationData Current
        {
            get
            {
                string packageFolder = StandInFolders.PackageFolder(Package.Current.Id.FamilyName);
                return new ApplicationData(Path.Combine(packageFolder, "LocalSettings.json"));
            }
        }

        public ApplicationDataContainer LocalSettings { get; }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(ApplicationDataContainerSettings values)
        {
            Values = values;
        }

        public ApplicationDataContainerSettings Values { get; }
    }

    /// <summary>Settings by name. Reading a missing name gives null; setting null removes the name.
    /// Values may be strings, booleans, integers (Int16, Int32, Int64) or floating point numbers.
    /// A change is written to disk at once.</summary>
    public sealed class ApplicationDataContainerSettings
    {
        private static readonly Dictionary<string, Type> SupportedTypes = new[]
        {
            typeof(string), typeof(bool), typeof(short), typeof(int), typeof(long), typeof(float), typeof(double),
        }.ToDictionary(type => type.Name);

        private static readonly object FileGate = new object();

        private readonly string file;
        private readonly Dictionary<string, object> values;

        internal ApplicationDataContainerSettings(string file)
        {
            this.file = file;
            lock (FileGate)
            {
                values = Load(file);
            }
        }

        public object this[string key]
        {
            get
            {
                lock (values)
                {
                    return values.TryGetValue(key, out object value) ? value : null;
                }
            }

            set
            {
                if (value != null && !SupportedTypes.ContainsKey(value.GetType().Name))
                {
                    throw new ArgumentException($"Settings cannot hold a value of type {value.GetType()}.", nameof(value));
                }

                lock (values)
                {
                    Set(values, key, value);
                }

                // Another process may have changed other settings since this container was read.
                lock (FileGate)
                {
                    Dictionary<string, object> onDisk = Load(file);
                    Set(onDisk, key, value);
                    Save(file, onDisk);
                }
            }
        }

        private static void Set(Dictionary<string, object> settings, string key, object value)
        {
            if (value == null)
            {
                settings.Remove(key);
            }
            else
            {
                settings[key] = value;
            }
        }

        private static Dictionary<string, object> Load(string file)
        {
            var settings = new Dictionary<string, object>();
            if (!File.Exists(file))
            {
                return settings;
            }

            JObject root;
            try
            {
                root = JObject.Parse(File.ReadAllText(file, Encoding.UTF8));
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException($"The settings file {file} is not valid JSON.", exception);
            }

            foreach (JProperty property in root.Properties())
            {
                string typeName = (string)property.Value["type"];
                if (typeName == null || !SupportedTypes.TryGetValue(typeName, out Type type))
                {
                    throw new InvalidDataException($"The setting {property.Name} in {file} has an unknown type '{typeName}'.");
                }

                settings[property.Name] = property.Value["value"].ToObject(type);
            }

            return settings;
        }

        private static void Save(string file, Dictionary<string, object> settings)
        {
            var root = new JObject();
            foreach (KeyValuePair<string, object> setting in settings)
            {
                root[setting.Key] = new JObject
                {
                    ["type"] = setting.Value.GetType().Name,
                    ["value"] = JToken.FromObject(setting.Value),
                };
            }

            StandInFolders.WriteAtOnce(file, root.ToString(Formatting.Indented));
        }
    }
}
