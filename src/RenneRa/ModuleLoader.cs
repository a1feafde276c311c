using System;
using System.Collections.Generic;
using System.Reflection;

namespace RenneRa
{
    /// <summary>
    /// Loads service assemblies and creates their classes; a JsonRpcService created with a
    /// (session, namespace) pair registers itself, so its methods are callable at once.
    /// </summary>
    public sealed class ModuleLoader
    {
        private static readonly ModuleLoader s_instance = new ModuleLoader();

        private readonly List<Assembly> m_assemblies = new List<Assembly>();

        private readonly List<object> m_modules = new List<object>();

        private ModuleLoader()
        {
        }

        public static ModuleLoader GetInstance()
        {
            return s_instance;
        }

        public bool load(string a_path)
        {
            try
            {
                Assembly assembly = Assembly.LoadFrom(a_path);
                lock (m_assemblies)
                {
                    m_assemblies.Add(assembly);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the class named a_className (full or short name) from the loaded assemblies
        /// with a_args as constructor arguments.
        /// </summary>
        public bool register(string a_className, object[] a_args)
        {
            lock (m_assemblies)
            {
                foreach (Assembly assembly in m_assemblies)
                {
                    // An assembly may hold types that cannot load here; the others still serve.
                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        types = e.Types;
                    }

                    foreach (Type type in types)
                    {
                        if (type != null && (type.FullName == a_className || type.Name == a_className))
                        {
                            m_modules.Add(Activator.CreateInstance(type, a_args));
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
