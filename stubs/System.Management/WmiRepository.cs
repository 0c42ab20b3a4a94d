// Stand-in for the WMI repository behind System.Management: classes are JSON files of instances under
// $STANDIN_HOME/wmi/<namespace>/<Class>.json (namespace root\WMI -> folder wmi/root/WMI).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    internal static class WmiRepository
    {
        /// <summary>Serialises read-modify-write of class files within this process.</summary>
        internal static readonly object WriteLock = new object();

        private static readonly Regex SelectPattern = new Regex(
            @"^\s*select\s+(?<props>\*|[\w\s,]+?)\s+from\s+(?<cls>\w+)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex ClassNamePattern = new Regex(@"^\s*(?<cls>\w+)\s*$");

        /// <summary>Parses "SELECT *|a, b FROM Class" or a bare class name; properties is null for all.</summary>
        internal static void ParseQuery(string query, out string className, out string[] properties)
        {
            var bare = ClassNamePattern.Match(query ?? "");
            if (bare.Success)
            {
                className = bare.Groups["cls"].Value;
                properties = null;
                return;
            }

            var select = SelectPattern.Match(query ?? "");
            if (!select.Success)
            {
                throw new ManagementException("Invalid query (the WMI stand-in understands 'SELECT <*|props> FROM <Class>' only): " + query);
            }

            className = select.Groups["cls"].Value;
            var props = select.Groups["props"].Value.Trim();
            properties = props == "*"
                ? null
                : props.Split(',').Select(p => p.Trim()).ToArray();
        }

        /// <summary>Path of the class's file (which need not exist); names match case-insensitively, like WMI's.</summary>
        internal static string ClassFile(string scopePath, string className)
        {
            var home = Environment.GetEnvironmentVariable("STANDIN_HOME");
            if (string.IsNullOrEmpty(home))
            {
                home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".standin");
            }

            return Path.Combine(home, "wmi", scopePath.Replace('\\', '/'), className + ".json");
        }

        internal static List<JObject> Load(string file)
        {
            string text;
            try
            {
                text = File.ReadAllText(file);
            }
            catch (FileNotFoundException)
            {
                return new List<JObject>();
            }
            catch (DirectoryNotFoundException)
            {
                return new List<JObject>();
            }

            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            var array = JsonConvert.DeserializeObject<JArray>(text, settings)
                ?? throw new InvalidDataException("Empty WMI class file: " + file);
            return array.Children<JObject>().ToList();
        }

        /// <summary>Replaces the class file in one step, so readers never see it half-written.</summary>
        internal static void Save(string file, IEnumerable<JObject> instances)
        {
            var temp = file + ".tmp-" + Diagnostics.Process.GetCurrentProcess().Id;
            File.WriteAllText(temp, new JArray(instances).ToString(Formatting.Indented));
            File.Replace(temp, file, null);
        }

        /// <summary>A JSON value as the .NET value WMI would hand out.</summary>
        internal static object ToValue(JToken token)
        {
            return token is JValue value ? value.Value : token?.ToString(Formatting.None);
        }
    }
}
