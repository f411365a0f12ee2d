/*
 * Writes update files the way their tools do: BinaryFormatter graphs for serialized updates and
 * template packages, and patch packages through DirectoryPatcher. Row and Template build the
 * serialized template packages that TemplateUpdateTests pass to Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using PatchManager.Core.DbUpdater.SerializationContainers;
using PatchUtils;

namespace Tests
{
    /// <summary>
    /// Update files as the tools that make them write them.
    /// </summary>
    internal static class Packages
    {
        public static void Write(string path, object graph, SerializationBinder binder = null)
        {
            using (var stream = File.Create(path))
            {
                // With a null binder the formatter writes its own type names.
                new BinaryFormatter { Binder = binder }.Serialize(stream, graph);
            }
        }

        /// <summary>
        /// A row of a template or dictionary table; values follow their column names.
        /// </summary>
        public static SerializedDbCommandBuilder Row(string table, string template, params object[] namesAndValues)
        {
            var row = new SerializedDbCommandBuilder { TableName = table, ReportTemplateName = template, Action = SyncronizeAction.Unknown };
            // Arguments come as name and value pairs; an odd count throws IndexOutOfRangeException
            // on the last name. For example ("Id", 1, "Title", "First") gives two parameters.
            for (var i = 0; i < namesAndValues.Length; i += 2)
            {
                row.ActionParams.Add(new SerializedDbParam((string)namesAndValues[i], namesAndValues[i + 1]));
            }
            return row;
        }

        public static SerializedReportTemplatePackage Template(string name, PackageType type, string databaseVersion, params SerializedDbCommandBuilder[] rows)
        {
            // DatabaseVersion holds only the one version passed in; TemplateUpdateTests shows a
            // 9.9 package being refused.
            return new SerializedReportTemplatePackage
            {
                TemplateName = name,
                Type = type,
                DatabaseVersion = new[] { databaseVersion },
                Commands = rows.ToList()
            };
        }

        public static void MakePatchPackage(string newDirectory, string oldDirectory, string packageDirectory)
        {
            // The package folder is created before CreatePatchPackage runs, and every path gets a
            // trailing '/'.
            Directory.CreateDirectory(packageDirectory);
            DirectoryPatcher.Instance.CreatePatchPackage(newDirectory + "/", oldDirectory + "/", packageDirectory + "/", null);
        }

        /// <summary>
        /// Writes command lists under the type name that older packages stored.
        /// </summary>
        public class OldTypeNameBinder : SerializationBinder
        {
            public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                // Null outputs leave the formatter's default names for every type other than the
                // two handled below.
                assemblyName = null;
                typeName = null;
                if (serializedType == typeof(SerializedDbCommand))
                {
                    typeName = "PatchManager.SerializedDBCommand";
                }
                else if (serializedType == typeof(List<SerializedDbCommand>))
                {
                    // The list's name nests the old element name with the full name of
                    // SerializedDbCommand's assembly, in the bracketed generic-argument form.
                    typeName = "System.Collections.Generic.List`1[[PatchManager.SerializedDBCommand, " + serializedType.GetGenericArguments()[0].Assembly.FullName + "]]";
                }
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                // The binder is only used for writing, so it maps no name to a type.
                return null;
            }
        }
    }
}
