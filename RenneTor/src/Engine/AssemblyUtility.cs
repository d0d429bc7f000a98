using System;
using System.Collections.Generic;
using System.Reflection;

namespace RenneTor
{
    /// <summary>
    /// Registers an assembly once: its types become known to MetadataManager, and each of its
    /// AssemblyRegistration classes is created and its OnRegister called.
    /// </summary>
    public static class AssemblyUtility
    {
        public abstract class AssemblyRegistration
        {
            public virtual void OnRegister()
            {
            }
        }

        static readonly List<Assembly> registeredAssemblies = new List<Assembly>();

        public static void RegisterAssembly(Assembly assembly)
        {
            if (registeredAssemblies.Contains(assembly))
                return;
            registeredAssemblies.Add(assembly);

            MetadataManager.RegisterTypes(assembly);
            foreach (var type in assembly.GetTypes())
            {
                if (typeof(AssemblyRegistration).IsAssignableFrom(type) && !type.IsAbstract)
                    ((AssemblyRegistration)Activator.CreateInstance(type)).OnRegister();
            }
        }
    }
}
