/*
 * A binder used during deserialization that maps type names from older namespaces onto the current
 * types in PatchManager.Core.DbUpdater.SerializationContainers. Any assembly name that begins with
 * this assembly's simple name is replaced by this assembly's full name. Generic types from
 * System.Collections.Generic are rebuilt from their parsed name, with their type argument remapped
 * through the same table. Any type that cannot be resolved raises a SerializationException.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace PatchManager.Core.DbUpdater
{
	public class NamespacesNamesFixSerializationBinder : SerializationBinder
	{
		/// <summary>
		/// Maps each old full type name to its current full name; the table is filled once in the
		/// static constructor and only read afterwards.
		/// </summary>
		private static readonly Dictionary<string, string> s_bindNames;
		private static readonly AssemblyName s_thisAssemblyName;

		static NamespacesNamesFixSerializationBinder()
		{
			var thisAssembly = typeof( NamespacesNamesFixSerializationBinder ).Assembly;
			s_thisAssemblyName = thisAssembly.GetName();
			s_bindNames = new Dictionary<string, string>()
			{
				{ "PatchManager.SerializedDBCommand",                                               "PatchManager.Core.DbUpdater.SerializationContainers.SerializedDbCommand"           },
				{ "PatchManager.SerializedDbParam",                                                 "PatchManager.Core.DbUpdater.SerializationContainers.SerializedDbParam"             },
				{ "PatchManager.Core.DbUpdater.SerializedDBCommand",                                "PatchManager.Core.DbUpdater.SerializationContainers.SerializedDbCommand"           },
				{ "PatchManager.Core.DbUpdater.SerializedDbParam",                                  "PatchManager.Core.DbUpdater.SerializationContainers.SerializedDbParam"             },
				{ "PatchManager.Core.DbUpdater.SerializedReportTemplatePackage",                    "PatchManager.Core.DbUpdater.SerializationContainers.SerializedReportTemplatePackage"},
				{ "PatchManager.Core.DbUpdater.SerializedDbCommand2.PackageType",                   "PatchManager.Core.DbUpdater.SerializationContainers.PackageType"                   },
				{ "PatchManager.Core.DbUpdater.SerializedDbCommand2.SerializedDbParam",             "PatchManager.Core.DbUpdater.SerializationContainers.SerializedDbParam"             },
				{ "PatchManager.Core.DbUpdater.SerializedDbCommand2.SyncronizeAction",              "PatchManager.Core.DbUpdater.SerializationContainers.SyncronizeAction"              },
				{ "PatchManager.Core.DbUpdater.SerializedDbCommand2.SerializedDbCommandBuilder",    "PatchManager.Core.DbUpdater.SerializationContainers.SerializedDbCommandBuilder"    }
			};
		}

		public override System.Type BindToType( string assemblyName, string typeName )
		{
			// The assembly name is corrected first so that every later lookup resolves against the
			// loaded version of this assembly.
			var correctAssemblyName = GetAssemblyNameWithCorrectVersion( assemblyName );

			string newTypeName;
			// Names absent from the table are kept unchanged, so current type names pass straight
			// through.
			if( !s_bindNames.TryGetValue( typeName, out newTypeName ) )
				newTypeName = typeName;

			System.Type typeToDeserialize = null;
			// For generic collections the type name cannot be matched whole, so it is parsed and
			// rebuilt instead.
			if( typeName.StartsWith( "System.Collections.Generic" ) )
			{
#pragma warning disable 0618
				var codeTypeRef = new System.CodeDom.CodeTypeReference( typeName );
				// Only the first type argument is taken and remapped, and MakeGenericType is then
				// called with that single argument.
				var genericType = codeTypeRef.TypeArguments.Cast<System.CodeDom.CodeTypeReference>().First();
				string genericTypeNewName;
				if( !s_bindNames.TryGetValue( genericType.BaseType, out genericTypeNewName ) )
					genericTypeNewName = genericType.BaseType;

				var genericBaseType = System.Type.GetType( genericTypeNewName );
				// The generic definition is resolved from the parsed base name without an assembly
				// qualifier.
				var type = System.Type.GetType( codeTypeRef.BaseType );
				if( type == null )
					throw new SerializationException( string.Format( "Type {0} from assembly {1} could not be bound.", typeName, correctAssemblyName ) );
				typeToDeserialize = type.MakeGenericType( genericBaseType );
#pragma warning restore
			}

			if( typeToDeserialize == null )
				typeToDeserialize = System.Type.GetType( newTypeName + ", " + correctAssemblyName );

			if( typeToDeserialize == null )
				throw new SerializationException( string.Format( "Type {0} from assembly {1} could not be bound.", typeName, correctAssemblyName ) );

			return typeToDeserialize;
		}

		/// <summary>
		/// В некоторых случаях неправильное имя сборки может вызвать ошибку десериализации.
		/// Во избежание таких ситуаций корректируем его на корректный текущей версии сборки.
		/// </summary>
		/// <param name="assemblyName"></param>
		/// <returns></returns>
		private static string GetAssemblyNameWithCorrectVersion( string assemblyName )
		{
			// Matching is by prefix, so a stored name carrying another version, culture or key is
			// replaced by the full name of the loaded assembly, while names of other assemblies
			// are returned unchanged.
			if( !assemblyName.StartsWith( s_thisAssemblyName.Name ) )
				return assemblyName;
			return s_thisAssemblyName.FullName;
		}
	}
}
