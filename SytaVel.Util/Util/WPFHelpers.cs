/*
 * Static helpers for WPF code: listing an assembly's types in one namespace, walking up the visual
 * tree, and searching resource dictionaries, merged ones included, by value or for all their
 * entries. WriteToLog appends timestamped message blocks to a log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace SytaVel.Util.Util
{
    public static class WPFHelpers
    {
        /// <summary>
        /// Ordinal, exact namespace match, so types in child namespaces are not included.
        /// </summary>
        public static Type[] GetTypesInNamespace(Assembly assembly, string nameSpace)
        {
            return
                assembly.GetTypes()
                    .Where(t => String.Equals(t.Namespace, nameSpace, StringComparison.Ordinal))
                    .ToArray();
        }

        /// <summary>
        /// Starts at the parent, so the given object is never returned even if it is a T; returns
        /// null when the root is reached without a match.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject dependencyObject) where T : class
        {
            DependencyObject current = dependencyObject;

            do
            {
                current = VisualTreeHelper.GetParent(current);

            } while (current != null && !(current is T));

            return current as T;
        }

        /// <summary>
        /// Matches values by reference, checking this dictionary's keys first, then each merged
        /// dictionary depth-first in order. A match under a non-string key, such as a Type, returns
        /// null at once without searching further.
        /// </summary>
        public static string FindNameFromResource(ResourceDictionary dictionary, object resourceItem)
        {
            string result = null;

            foreach (object key in dictionary.Keys)
            {
                if (dictionary[key] == resourceItem)
                {
                    if (key is string)
                        return key.ToString();

                    return null;
                }
            }

            foreach (ResourceDictionary mergedDictionary in dictionary.MergedDictionaries)
            {
                result = FindNameFromResource(mergedDictionary, resourceItem);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        
        /// <summary>
        /// Entries are produced lazily. Each nested entry is read from the merged dictionary that
        /// holds it, so it carries that dictionary's Source.
        /// </summary>
        public static IEnumerable<ResDictEntry> GetResDictEntries(ResourceDictionary resDict)
        {
            foreach (object key in resDict.Keys)
                yield return new ResDictEntry { Key = key, Icon = resDict[key], Source = resDict.Source };

            // Merged dictionaries follow this dictionary's own keys, each expanded depth-first.
            foreach (var mergedDict in resDict.MergedDictionaries)
            {
                var res = GetResDictEntries(mergedDict);
                foreach (var r in res)
                    yield return r;
            }
        }

        /// <summary>
        /// A relative path, resolved against the process's current directory.
        /// </summary>
        public static void WriteToLog(params string[] messages)
        {
            WriteToLog("log.txt", messages);
        }

        /// <summary>
        /// Each call appends a block: the current local time in the current culture's format, the
        /// messages, then a dashed separator line; the file is created if missing.
        /// </summary>
        public static void WriteToLog(object fileName, params string[] messages)
        {
            var msgList = new List<string>(messages);
            msgList.Insert(0, DateTime.Now.ToString());
            msgList.Add("---------------------------");
            File.AppendAllLines(fileName.ToString(), msgList);
        }
    }
}
