// Stands in for System.Management.ManagementObject: one instance of a WMI class read from the repository,
// with the one method the extension invokes, WmiMonitorBrightnessMethods.WmiSetBrightness.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementObject : ManagementBaseObject
    {
        private readonly string scopePath;
        private readonly string className;
        private readonly JObject instance;

        internal ManagementObject(string scopePath, string className, JObject instance, IEnumerable<PropertyData> properties)
            : base(properties)
        {
            this.scopePath = scopePath;
            this.className = className;
            this.instance = instance;
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            if (string.Equals(className, "WmiMonitorBrightnessMethods", StringComparison.OrdinalIgnoreCase)
                && string.Equals(methodName, "WmiSetBrightness", StringComparison.OrdinalIgnoreCase))
            {
                if (args == null || args.Length != 2)
                {
                    throw new ManagementException("Invalid method parameters: WmiSetBrightness(Timeout, Brightness)");
                }

                SetBrightness((string)instance["InstanceName"], Convert.ToByte(args[1]));
                return null;
            }

            // Every other class or method throws ManagementException here, unlike the real
            // ManagementObject, which invokes whatever method the WMI class defines.
            throw new ManagementException("Method not found: " + className + "." + methodName);
        }

        /// <summary>Sets CurrentBrightness of the WmiMonitorBrightness instance of the same panel and saves its file.</summary>
        private void SetBrightness(string instanceName, byte brightness)
        {
            lock (WmiRepository.WriteLock)
            {
                var file = WmiRepository.ClassFile(scopePath, "WmiMonitorBrightness");
                var panels = WmiRepository.Load(file);
                var panel = panels.FirstOrDefault(p => (string)p["InstanceName"] == instanceName)
                    ?? throw new ManagementException("Not found: WmiMonitorBrightness instance " + instanceName);
                panel["CurrentBrightness"] = brightness;
                WmiRepository.Save(file, panels);
            }
        }
    }
}
