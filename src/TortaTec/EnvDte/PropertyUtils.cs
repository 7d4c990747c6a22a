/*
 * Wraps EnvDTE property collections with lookups that return null when Item throws, plus
 * conversion between a collection and a name-to-value dictionary. SaveProperties and
 * LoadProperties form a snapshot and restore pair; LoadProperties writes each key back through
 * Item, so an unknown key throws.
 */
using System;
using System.Collections;

using EnvDTE;

namespace TortaTec.EnvDte
{
	internal class PropertyUtils
	{
		private PropertyUtils()
		{
		}

		#region Properties

		public static string GetPropertyString(Properties properties, string name)
		{
			Property property = GetProperty(properties, name);
			if (property == null)
				return null;
			// A property whose value is not a string makes this cast throw InvalidCastException;
			// only a missing property gives null.
			return (string) property.Value;
		}

		public static Property GetProperty(Properties properties, string name)
		{
			try {
				return properties.Item(name);
			} catch (Exception) {}
			return null;
		}

		#endregion

		#region Utility

		public static void DumpProperties(Properties properties)
		{
			foreach (Property property in properties) {
				System.Diagnostics.Debug.WriteLine( property.Name + " = " + property.Value );
			}
		}

		public static IDictionary SaveProperties(Properties properties)
		{
			IDictionary props = new Hashtable();
			foreach (Property property in properties) {
				props[property.Name] = property.Value;
			}
			return props;
		}

		public static void LoadProperties(Properties properties, IDictionary dictionary)
		{
			foreach (object key in dictionary.Keys) {
				properties.Item(key).Value = dictionary[key];
			}
		}

		#endregion
	}
}
