using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PririVik.Renletia.DataModel;

namespace PririVik.Renletia.Helper
{
    /// <summary>
    /// Finds every loaded type in assemblies that are, or reference, the assembly holding this
    /// class, and caches the results until Update() is called.
    /// </summary>
    static internal class Reflection
    {
        private static IEnumerable<Type> _typesOfAppDomain;
        private static IEnumerable<Type> _allRenletiaTypes;

        static internal IEnumerable<Type> TypesOfAppDomain
        {
            get
            {
                // The cache is filled on first access and never refreshed afterwards, so
                // assemblies loaded later stay invisible until Update() is called.
                if (_typesOfAppDomain == null)
                {
                    // Referenced assemblies that are not loaded yet are pulled in first, because
                    // GetAssemblies() only returns assemblies that are already loaded.
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                        LoadReferencedAssembly(assembly);

                    _typesOfAppDomain = (from assembly in AppDomain.CurrentDomain.GetAssemblies()
                                         where IsAssemblyReferencingRENLETIA(assembly)
                                         where !assembly.IsDynamic
                                         from type in ((Func<Assembly, IEnumerable<Type>>) (a =>
                                                                                            {
                                                                                                // GetTypes() can throw on assemblies whose
                                                                                                // dependencies cannot be resolved; such an assembly
                                                                                                // then adds no types instead of failing the whole
                                                                                                // scan.
                                                                                                try { return a.GetTypes(); }
                                                                                                catch (Exception) { return Enumerable.Empty<Type>(); }
                                                                                            })) (assembly)
                                         select type).ToList();
                }
                return _typesOfAppDomain;
            }
        }

        /// <summary>
        /// Recursion stops at assemblies that neither are nor reference this assembly, and at names
        /// that are already loaded.
        /// </summary>
        private static void LoadReferencedAssembly(Assembly assembly)
        {
            if (!IsAssemblyReferencingRENLETIA(assembly))
                return;

            foreach (var name in assembly.GetReferencedAssemblies())
            {
                if (AppDomain.CurrentDomain.GetAssemblies().All(a => a.FullName != name.FullName))
                {
                    try
                    {
                        // Load failures are swallowed, so a missing dependency only leaves its
                        // types out of the scan.
                        LoadReferencedAssembly(Assembly.Load(name));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private static IEnumerable<Type> AllRenletiaTypes
        {
            get
            {
                // RenletiaBase is appended on purpose, because IsSubclassOf excludes the type itself.
                return _allRenletiaTypes ??
                 (_allRenletiaTypes = TypesOfAppDomain.Where(type => type.IsSubclassOf(typeof (RenletiaBase)))
                                                  .Concat(new[] {typeof (RenletiaBase)})
                                                  .ToList());
            }
        }

        /// <summary>
        /// Wipes the cached datastructure about already existing types.
        /// 
        /// Warning: 
        /// The following notice is only valid in the rare case that you define a complete new class hierarchy in memory,
        /// that was not in memory upon the previous initialization of the Reflection helper class! (You will find scenarios of 
        /// this in our unit tests.)
        /// </summary>
        static internal void Update()
        {
            // Both caches must be cleared together, because _allRenletiaTypes is derived from
            // _typesOfAppDomain.
            _typesOfAppDomain = null;
            _allRenletiaTypes = null;
        }

        private static IEnumerable<Type> ConcreteRenletiaTypes
        {
            get 
            { 
                return AllRenletiaTypes.Where(type => !type.IsAbstract); 
            }
        }


        /// <summary>
        /// Lists all Types in the current AppDomain that are not abstract.
        /// </summary>
        static public List<Type> GetAllNonAbstractSubTypes(Type typeOfBaseClass)
        {
            var subtypes = ConcreteRenletiaTypes.Where(type => type.IsSubclassOf(typeOfBaseClass)).ToList();
            // Unlike GetAllSubTypes, the base type is added only when it is concrete, which keeps
            // the result free of abstract types.
            if (!typeOfBaseClass.IsAbstract)
                subtypes.Add(typeOfBaseClass);

            return subtypes;
        }

        static public List<Type> GetAllSubTypes(Type typeOfBaseClass)
        {
            var subtypes = AllRenletiaTypes.Where(type => type.IsSubclassOf(typeOfBaseClass)).ToList();
            subtypes.Add(typeOfBaseClass);

            return subtypes;
        }

        private static readonly Assembly _renletiaAssembly = Assembly.GetExecutingAssembly();

        /// <summary>
        /// A match is made by full assembly name, so a reference to a different version of this
        /// assembly does not count.
        /// </summary>
        private static bool IsAssemblyReferencingRENLETIA(Assembly assembly)
        {
            if (assembly == _renletiaAssembly)
                return true;

            // ReSharper disable once PossibleNullReferenceException
            return assembly.GetReferencedAssemblies().Any(referencedAssembly => referencedAssembly.FullName == _renletiaAssembly.FullName);
        }
    }
}
