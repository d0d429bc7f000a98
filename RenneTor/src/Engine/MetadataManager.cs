using System;
using System.Collections.Generic;
using System.Reflection;

namespace RenneTor
{
    public static class Metadata
    {
        /// <summary>
        /// Describes a component type by its .NET type.
        /// </summary>
        public class TypeInfo
        {
            public Type Type { get; }
            public string Name => Type.Name;

            public TypeInfo(Type type)
            {
                Type = type;
            }
        }
    }

    /// <summary>
    /// Knows the types of the registered assemblies by their full names.
    /// </summary>
    public static class MetadataManager
    {
        static readonly Dictionary<string, Metadata.TypeInfo> types = new Dictionary<string, Metadata.TypeInfo>();

        public static IEnumerable<Metadata.TypeInfo> Types => types.Values;

        internal static void RegisterTypes(Assembly assembly)
        {
            foreach (var type in assembly.GetExportedTypes())
                types[type.FullName] = new Metadata.TypeInfo(type);
        }

        /// <summary>
        /// Returns null when no registered type has the name.
        /// </summary>
        public static Metadata.TypeInfo GetType(string name)
        {
            types.TryGetValue(name, out var type);
            return type;
        }

        public static Metadata.TypeInfo GetTypeOfNetType(Type type)
        {
            return GetType(type.FullName) ?? new Metadata.TypeInfo(type);
        }
    }
}
