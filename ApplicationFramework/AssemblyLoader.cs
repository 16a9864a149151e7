/*
 * Walks the references of every loaded assembly whose version equals this assembly's version, and
 * loads the referenced assemblies that are not yet in the AppDomain. Recursion continues only into
 * newly loaded assemblies that pass the same version check. Any failure to load is swallowed and
 * that reference is skipped.
 */
using System;
using System.Linq;
using System.Reflection;

namespace ApplicationFramework
{
    public static class AssemblyLoader
    {
        private static readonly Version _currentAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;

        public static void PreloadAllDependencies()
        {
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            var fileNames = loadedAssemblies.Where(IsAssemblyAPririvikAssembly).ToArray();
            foreach (var assembly in fileNames)
            {
                LoadReferencedAssembly(assembly);
            }
        }

        private static void LoadReferencedAssembly(Assembly assembly)
        {
            var referencedAssemblies = assembly.GetReferencedAssemblies();
            foreach (var name in referencedAssemblies)
            {
                // True when no loaded assembly has this full name, so only missing references are
                // loaded; once loaded, a name is skipped on later visits, which ends the
                // recursion.
                var alreadyLoaded = AppDomain.CurrentDomain.GetAssemblies().All(a => a.FullName != name.FullName);
                if (alreadyLoaded)
                {
                    try
                    {
                        var loadedAssembly = Assembly.Load(name);
                        if (IsAssemblyAPririvikAssembly(loadedAssembly))
                        {
                            LoadReferencedAssembly(loadedAssembly);
                        }
                    }
                    catch (Exception)
                    {
                        //Nothing to do here, if it can't be loaded, could not be auto-bound
                    }
                }
            }
        }

        private static bool IsAssemblyAPririvikAssembly(Assembly assembly)
        {
            return IsAssemblyNameAPririvikAssembly(assembly.GetName());
        }

        private static bool IsAssemblyNameAPririvikAssembly(AssemblyName assemblyName)
        {
            return assemblyName.Version == _currentAssemblyVersion;
        }
    }
}
