/*
 * Converts objects to and from JSON, tagging a subclass instance with its full class name under
 * "__type". Serialize reparses its own output to add the tag; Deserialize with typeHints parses
 * the text once to read the tag, then again as the chosen type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JsonFx.Json;

namespace valvivex
{
	/// <summary>
	/// JSON with type hints: an instance of a subclass (e.g. a oneOf row kept in a base-typed table)
	/// carries its class name in "__type", so that it reads back as that class.
	/// </summary>
	public static class ValvivexJson
	{
		private const string TYPE_HINT = "__type";

		public static string Serialize(object value, JsonWriterSettings settings)
		{
			if (settings == null)
				settings = new JsonWriterSettings();

			string json = Write(value, settings);
			Type type = value == null ? null : value.GetType();
			// Only a class instance whose base is not object gets a tag: an instance of a direct
			// object subclass, an array or a struct is written as is.
			if (type != null && type.IsClass && !type.IsArray && type.BaseType != typeof(object))
			{
				var dict = JsonReader.Deserialize<Dictionary<string, object>>(json);
				dict[TYPE_HINT] = type.FullName;
				json = Write(dict, settings);
			}
			return json;
		}

		private static string Write(object value, JsonWriterSettings settings)
		{
			using (var text = new StringWriter())
			{
				using (var writer = new JsonWriter(text, settings))
				{
					writer.Write(value);
				}
				return text.ToString();
			}
		}

		public static T Deserialize<T>(string json, bool typeHints)
		{
			return (T) Deserialize(json, typeof(T), typeHints);
		}

		public static object Deserialize(string json, Type type, bool typeHints)
		{
			if (typeHints)
			{
				var dict = JsonReader.Deserialize(json) as IDictionary<string, object>;
				object hint;
				if (dict != null && dict.TryGetValue(TYPE_HINT, out hint) && hint is string)
				{
					string name = (string) hint;
					Type hinted = type.Assembly.GetType(name, false)
						?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null);
					// A tag naming an unknown type, or one outside the requested type's hierarchy,
					// is ignored and the requested type is used.
					if (hinted != null && (hinted == type || hinted.IsSubclassOf(type)))
						type = hinted;
				}
			}
			return new JsonReader(json).Deserialize(type);
		}
	}
}
