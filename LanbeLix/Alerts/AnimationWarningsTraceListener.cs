/*
 * Turns animation trace messages into warning alerts, and reads the compiled WPF resources of
 * loaded assemblies. The listener only supplies the way a message becomes an alert; its base
 * class, built with an error manager, handles the rest. The two static helpers need no listener
 * instance and return resource entries as key/value pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;


namespace LanbeLix.Alerts
{
    public class AnimationWarningsTraceListener : WPFAlertsTraceListener
    {
        public AnimationWarningsTraceListener(ErrorManager errorManager)
            : base(errorManager)
        {
        }

        /// <summary>
        /// Every message becomes a Warning named "Animation Warning", with the raw message text as
        /// its description.
        /// </summary>
        protected override AlertElement CreateAlertWithMessage(string message)
        {
            return new AlertElement { AlertType = AlertType.Warning, Name = "Animation Warning", Description = message };
        }

        public static IEnumerable<DictionaryEntry> GetAllResourcesOfAssembly(Assembly assembly)
        {
            // Dynamic assemblies cannot supply manifest resource streams, so they yield an empty
            // list instead of throwing.
            if (assembly.IsDynamic)
            {
                return new List<DictionaryEntry>();
            }

            // WPF stores compiled XAML and resources under the assembly name plus ".g.resources".
            // An assembly without that resource returns an empty list.
            string resourceName = assembly.GetName().Name + ".g.resources";
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return new List<DictionaryEntry>();

                using (var reader = new ResourceReader(stream))
                {
                    // ToArray reads every entry now. A lazy Cast would run only after the reader
                    // and stream had been disposed.
                    return reader.Cast<DictionaryEntry>().ToArray();
                }
            }
        }

        public static IEnumerable<DictionaryEntry> GetAllResourcesOfAllAssemblies()
        {
            // The assembly list is taken at call time, but each assembly's resources are read only
            // when the result is enumerated.
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(GetAllResourcesOfAssembly);
        }
    }
}
