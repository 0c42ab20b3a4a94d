/*
 * Extension methods that store an object in a ValueSet as a JSON string under a key, and read it
 * back by deserializing to a given runtime Type, optionally looked up by name in an assembly.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Windows.Foundation.Collections;

namespace Reaver.Core.Interface
{
    public static class ValueSetJSONHelper
    {
        public static void WriteToValueSet(this ValueSet message, string key, object obj)
        {
            var innerJson = JsonConvert.SerializeObject(obj);
            message.Add(key, innerJson);
        }

        public static T ReadFromValueSet<T>(this ValueSet message, string key, string typeName, Assembly assembly)
        {
            var type = assembly.GetType(typeName);
            return ReadFromValueSet<T>(message, key, type);
        }

        public static T ReadFromValueSet<T>(this ValueSet message, string key, Type type)
        {
            object boxedMessage;
            if (message.TryGetValue(key, out boxedMessage))
            {
                return (T)JsonConvert.DeserializeObject((string)boxedMessage, type);
            }

            // A missing key yields default(T), for example null for reference types, instead of
            // throwing.
            return default(T);
        }
    }
}
