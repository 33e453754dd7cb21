using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JsonFx.Json;
using YamlDotNet.Serialization;
using System.Text;

namespace valvivex
{
	public class JsonBridge
		{
			/// <summary>
			/// Hooks around .yml side files. Write hooks fire only when a .yml sits beside the
			/// .json, and the post-read hook fires only for rows read from .yml.
			/// </summary>
			public interface JsonBridgeYamlWrangler
			{
				bool JsonBridge_ShouldReadYaml();
				void JsonBridge_PostReadYaml(string table, string id, object value);
				void JsonBridge_PostReadOperation();
				void JsonBridge_PreWriteYaml(string table, string id, object value);
				void JsonBridge_PostWriteYaml(string table, string id, object value);
			}

			String RootPath;
			SuperSchema schema;
			JsonBridgeYamlWrangler interceptor;
			
			public JsonBridge(string rootPath, SuperSchema schema, JsonBridgeYamlWrangler interceptor = null)
			{
				// Stored as an absolute path so later Path.Combine results do not depend on the
				// current directory.
				RootPath = Path.GetFullPath(rootPath);
				this.schema = schema;
				this.interceptor = interceptor;
			}

			public event Action<string> onError;
			public event Action<string> onWarn;
			public event Action<string> onInfo;

			private Dictionary<string, object> GetRootValues(object root)
			{
				return schema.GetRootFields().ToDictionary(f => f.name, f => f.field.GetValue(root));
			}

			/// <summary>
			/// Row files are named by the primary key's ToString(). root.json is written last and
			/// holds only the root fields.
			/// </summary>
			public void WriteAll(object root)
			{
				if (root == null && onError != null)
					onError ("root is missing!");
				if (schema == null && onError != null)
					onError ("schema is missing!");
				
				foreach (FieldElement table in schema.GetRootDirectoryFields()) {
					var tableArray = (ICollection)table.field.GetValue (root);
					Type type = tableArray.GetType ().GetElementType ();
					MessageElement rowMessage = table.tableMessage;
					FieldInfo primaryKeyField = type.GetField (rowMessage.primaryKey);
					if (primaryKeyField == null && onError != null)
						onError ("Failed to find primary key property: " + rowMessage.name + "." + rowMessage.primaryKey + " in " + type);
					foreach (object row in tableArray) {
						var id = primaryKeyField.GetValue (row).ToString();
						WritePath (table.name, id, row);
					}
				}
				foreach (FieldElement subFile in schema.GetRootObjectFields()) {
					WritePath (null, subFile.name, subFile.field.GetValue (root));
				}
				// Write whole file separately as well data can get lost otherwise
				WritePath (null, "root", root);

				if(onInfo != null) onInfo("done");
			}

			/// <summary>
			/// Creates the table directory even when only checking.
			/// </summary>
			public bool Exists (string tableName, string id)
			{
				// table name is a directory
				string dir = Path.Combine (RootPath, tableName);
				Directory.CreateDirectory (dir);
				string path = Path.Combine (dir, id + ".json");
				return File.Exists (path);
			}

			/// <summary>
			/// Sorted members give a stable member order, so rewriting unchanged data produces the
			/// same text.
			/// </summary>
			public static JsonWriterSettings GetJsonWriterSettings()
			{
				JsonWriterSettings writerSettings = new JsonWriterSettings ();
				writerSettings.PrettyPrint = true;
				writerSettings.PrettyMergeable = true;
				writerSettings.SortMembers = true;
				writerSettings.PrintDefaults = false; // This should be off for smaller file sizes.
				return writerSettings;
			}

			/// <summary>
			/// A null or empty table name puts the file directly under RootPath, e.g.
			/// ("items","sword") gives RootPath/items/sword.json. The directory is created as a
			/// side effect.
			/// </summary>
			public string GetPathFor(string tableName, string id)
			{
				string dir = RootPath;
				if (!string.IsNullOrEmpty (tableName))
					dir = Path.Combine (dir, tableName);
				Directory.CreateDirectory (dir);
				string path = Path.Combine (dir, id + ".json");
				return path;
			}
			/// <summary>
			/// A null value deletes the file instead of writing it. For table null and id "root",
			/// only the root fields are written.
			/// </summary>
			public void WritePath(string tableName, string id, object value)
			{
				string path = GetPathFor (tableName, id);

				if (tableName == null && id == "root")
					value = GetRootValues (value);
				
				if (value != null) {
					if(onInfo != null) onInfo("Writing " + path);
					JsonWriterSettings writerSettings = GetJsonWriterSettings ();

				    // Write yaml/json dual file if necessary
				    var yamlFile = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".yml");
				    var hasYaml = File.Exists(yamlFile);

				    // The pre-write hook runs before InlineExtensions so the .yml receives
				    // whatever the hook changed.
				    if (hasYaml && interceptor != null)
				    {
				        interceptor.JsonBridge_PreWriteYaml(tableName, id, value);
				    }

					// Root object fields have no table name, so the field name (id) is used to
					// look up the schema field.
					var json = InlineExtensions(tableName ?? id, value);
				
				    // A .yml is written only when one already exists beside the .json; this never
				    // creates new .yml files.
				    if (hasYaml)
				    {
				        if (onInfo != null) onInfo("Writing " + yamlFile + " as well");
				        var serializer = new Serializer();
				        using (var yamlWriter = new StreamWriter(yamlFile, false, new UTF8Encoding(false))) // do not emit BOM
				        {
				            serializer.Serialize(yamlWriter, json);
				        }
				    }
				    // After the post-write hook the dictionary is rebuilt, so the .json reflects
				    // the value as the hook left it, not the .yml contents.
				    if (hasYaml && interceptor != null)
				    {
				        interceptor.JsonBridge_PostWriteYaml(tableName, id, value);
				        json = InlineExtensions(tableName ?? id, value);
				    }

				    var text = ValvivexJson.Serialize (json, writerSettings);
				    File.WriteAllText (path, text);
				} else {
					if(onInfo != null) onInfo("Removing " + path);
					File.Delete (path);
				}
			}

			/// <summary>
			/// Flattens the row's extension list into top-level JSON keys so files hold plain
			/// members. With jsonExtensionValues set,
			/// {"id":"a","ext":[{"key":"color","value":"\"red\""}]} becomes
			/// {"id":"a","color":"red"}.
			/// </summary>
			private object InlineExtensions(string tableName, object value)
			{
				MessageElement rootMessage = schema.GetRootMessage();
				FieldElement tableField = Array.Find(rootMessage.fields, field => field.name == tableName);
				if (tableField == null)
				{
				    if (onError != null && tableName != "root") onError("Failed to find table for " + tableName); // the root values have no table
					return value;
				}
				if (tableField.tableMessage == null) return value; // a repeated scalar root field is written as it is

				FieldElement extensionsField = GetExtensionsField(tableField.tableMessage);

				string valueJson = ValvivexJson.Serialize(value, null);
				
				var dict = JsonReader.Deserialize <Dictionary<string, object>>(valueJson);
				object extensionValues;
				if (extensionsField != null && dict.TryGetValue(extensionsField.name, out extensionValues))
				{
					var list = extensionValues as IEnumerable<IDictionary>;
					if (list != null)
					{
					    if (list.Any())
						{
							foreach (var keyvalue in list)
							{
								if (keyvalue.Contains("key") && keyvalue.Contains("value"))
								{
									string key = keyvalue["key"] as string;
									if (!string.IsNullOrEmpty(key))
									{
										// A real member with the same name wins; the extension
										// entry is dropped, not overwritten.
										if (!dict.ContainsKey(key))
										{
											object val = keyvalue["value"];
											// Keys starting with "=" always stay raw strings;
											// other values that fail to parse as JSON also keep
											// the original string.
											if (extensionsField.jsonExtensionValues && !key.StartsWith("="))
											{
												// Serialize json string value as object
												try
												{
													val = JsonReader.Deserialize(val as string);
												}
												catch (Exception)
												{
													val = keyvalue["value"];
												}
											}
											dict.Add(key, val);
										}
									}
								}
							}
						}
					}
					// The extension member is removed even when its list is empty or not a list of
					// dictionaries.
					dict.Remove(extensionsField.name);
				}
				return dict;
			}

			private static FieldElement GetExtensionsField(MessageElement rowMessage)
			{
				return Array.Find(rowMessage.fields, field => field.type == FieldType.ExtensionDictionary || field.legacyExtensions);
			}

			/// <summary>
			/// Returns false only when root.json exists and is older than newerThan. A missing file
			/// is created as "{}" and read, whatever newerThan is.
			/// </summary>
			private bool PopulateRootConfig(object config, DateTime? newerThan)
            {
			    string rootConfigPath = Path.Combine (RootPath, "root.json");

			    if (!File.Exists(rootConfigPath)) {
			        File.WriteAllText(rootConfigPath, "{}");
			    } else if (newerThan.HasValue) {
					if(newerThan.HasValue && new FileInfo(rootConfigPath).LastWriteTime < newerThan)
						return false;
				}

				var rootJson = File.ReadAllText (rootConfigPath);
				if (string.IsNullOrEmpty (rootJson))
					return true;

				var rootDict = ValvivexJson.Deserialize<Dictionary<string, object>>(rootJson, true);
				
				// Only update defined root fields
				foreach (FieldElement rootField in schema.GetRootFields()) {
					object value;
					if (rootDict.TryGetValue (rootField.name, out value)) {
						// Coerces parsed JSON types to the field type, e.g. a parsed long into an
						// int field. Root fields absent from the file keep their current values.
						if (value != null && value.GetType () != rootField.field.FieldType)
							value = Convert.ChangeType (value, rootField.field.FieldType);
						rootField.field.SetValue (config, value);
					}
				}
                return true;
			}
            
            static string YamlSerializer(Dictionary<string, object> arg)
            {
                using (var stringWriter = new StringWriter())
                {
                    var yamlSerializer = new Serializer();
                    yamlSerializer.Serialize(stringWriter, arg);
                    Console.WriteLine("Serializing");
                    yamlSerializer.Serialize(System.Console.Out, arg);
                    return stringWriter.ToString();
                }
            }

		    static Dictionary<string, object> YamlDeserializer(string arg)
		    {
		        using (var stringReader = new StringReader(arg))
		        {
		            var deserializer = new Deserializer();
		            return deserializer.Deserialize<Dictionary<string, object>>(stringReader);
		        }
		    }

            static Dictionary<string, object> JsonDeserializer(string rowJson)
            {
                return JsonReader.Deserialize<Dictionary<string, object>>(rowJson);
            }

		    static string JsonSerializer(Dictionary<string, object> rowDictionary)
		    {
		        return JsonWriter.Serialize(rowDictionary);
		    }

		    /// <summary>
		    /// Inverse of InlineExtensions: every top-level key that is not a field of the row type
		    /// becomes a key/value instance. Values are re-serialized to JSON strings unless
		    /// jsonExtensionValues is off or the key starts with "=".
		    /// </summary>
		    static void ExtractExtensions(FieldElement extensionsField, object obj, ref string rowJson, Func<Dictionary<string, object>, string> Serializer, Func<string, Dictionary<string, object>> Deserializer)
		    {
		        var dict = Deserializer(rowJson);

		        var rowType = obj?.GetType();
		        var field = rowType?.GetField(extensionsField.name);
		        if (field == null)
		        {
		            return;
		        }

		        // Without a declared table type, extensions are built as StringKeyStringValuePair.
		        Type tableType = extensionsField.tableType?.type ?? typeof(StringKeyStringValuePair); // Assume json/yaml type when creating tableType type

		        List<object> values = new List<object>();
		        foreach (var keyvalue in dict)
		        {
		            if (rowType.GetField(keyvalue.Key) == null)
		            {
		                object instance = Activator.CreateInstance(tableType);
		                var keyField = tableType.GetField("key");
		                if (keyField == null)
		                {
		                    throw new Exception("Key field not found in extention type: " + tableType.FullName);
		                }

		                var valueField = tableType.GetField("value");
		                if (valueField == null)
		                {
		                    throw new Exception("Value field not found in extention type: " + tableType.FullName);
		                }

		                keyField.SetValue(instance, keyvalue.Key);
		                string valueString = !extensionsField.jsonExtensionValues || keyvalue.Key.StartsWith("=") ? keyvalue.Value as string : JsonWriter.Serialize(keyvalue.Value);
		                valueField.SetValue(instance, valueString);
		                values.Add(instance);
		            }
		        }
		        // The field is only assigned when at least one unknown key exists, so a row
		        // without extras keeps its deserialized value.
		        if (values.Count > 0)
		        {
		            object[] array = (object[]) Array.CreateInstance(tableType, values.Count);
		            for (int i = values.Count - 1; i >= 0; i--)
		            {
		                array[i] = values[i];
		            }
		            field.SetValue(obj, array);
		        }
		    }

		    public TO ReadAll<TO>()
			{
				return (TO) ReadAll(typeof(TO));
			}

			public bool ReadAllInto<TO>(TO root, DateTime? newerThan = null)
			{
				return ReadAllInto(typeof(TO), root, newerThan);
			}

			/// <summary>
			/// A missing sub-file is created empty ("[]" for arrays, "{}" otherwise) and an empty
			/// instance is assigned; this counts as loaded.
			/// </summary>
			bool ReadRootObjectFields(Type configType, object config, DateTime? newerThan)
			{
				if (config == null) {
					if(onWarn != null) onWarn("Null config object found");
					return false;
				}
				bool loaded = false;
				foreach (FieldElement subFile in schema.GetRootObjectFields()) {

					FieldInfo subFileInfo = configType.GetField (subFile.name);
					if (subFileInfo != null) {
						string path = Path.Combine (RootPath, subFile.name + ".json");
						if (!File.Exists (path)) {
							File.WriteAllText (path, subFileInfo.FieldType.IsArray ? "[]" : "{}"); // Create file
							object subInstance = subFileInfo.FieldType.IsArray ? Array.CreateInstance (subFileInfo.FieldType.GetElementType (), 0) : Activator.CreateInstance (subFileInfo.FieldType);// Empty config
							if(onWarn != null) onWarn("No json file found for " + path);
							subFileInfo.SetValue (config, subInstance);
							loaded = true;

						}
						else if (!newerThan.HasValue || (new FileInfo(path).LastWriteTime > newerThan.Value)) 
						{						
							try {
								var json = File.ReadAllText (path);
							object value = ValvivexJson.Deserialize (json, subFileInfo.FieldType,true);
								subFileInfo.SetValue (config, value);
								loaded = true;
							} catch (Exception ex) {
								throw new Exception ("Failed to load " + path, ex);
							}
						}
					} else {
						if(onWarn != null) onWarn("Failed to find root config field named " + subFile.name);
					}
				}
				return loaded;
			}

			bool ReadDatabaseFields(object config, DateTime? newerThan)
			{
				if (config == null) {
					if(onWarn != null) onWarn("Null config object found");
					return false;
				}
				bool loaded = false;
				foreach (FieldElement table in schema.GetRootDirectoryFields()) {
					FieldInfo tableField = table.field;
					if (tableField == null) {
						if(onWarn != null) onWarn("Root directory field without C# field: " + table.name);
						continue;
					}
					var tableArray = new ArrayList(tableField.GetValue (config) as IList);
					string dir = Path.Combine (RootPath, table.name);

					Type rowType = tableField.FieldType.GetElementType ();

					var rowMessage = table.tableMessage;
					FieldElement extensionsField = GetExtensionsField(rowMessage);
					
					FieldElement primaryKeyElement = rowMessage.GetPrimaryKey ();
					FieldInfo primaryKeyField = primaryKeyElement.field;
					if(primaryKeyField == null) {
						string errorMessage = "Primary id field could not be found for  " + rowMessage.name + " -> " + primaryKeyElement.name;
						
						if (onError != null) onError (errorMessage);
						else throw new Exception(errorMessage);
					}
					
					if (Directory.Exists (dir)) {

						// Load existing table rows into a dictionary and remove from original list
						Dictionary<object, object> rowMap = new Dictionary<object, object> ();
						foreach (object row in tableArray) {
							if (row == null)
								continue;
							
							object id = primaryKeyField.GetValue (row);
							// Null, empty-string and, for numeric keys, zero ids count as empty
							// and are skipped.
							if (id == null || string.Empty.Equals(id) || (primaryKeyElement.isNumeric && ((int)Convert.ChangeType(id,TypeCode.Int32))==0) ) {
								if(onWarn != null) {
									onWarn("Ignoring empty ID in database table " + table.name + " @ " + ValvivexJson.Serialize(row, null));
								}
								continue;
							}
							if (rowMap.ContainsKey (id)) {
								// The first row with a given id is kept.
								if(onWarn != null) onWarn("Duplicate id found: " + table.name + "/" + id + " ignoring second");
								continue;
							}
							rowMap.Add (id, row);
						}
						// The table is rebuilt only from files on disk; in-memory rows without a
						// file are dropped.
						tableArray.Clear ();
						
						// Zero-length .yml files are ignored so the matching .json is read
						// instead.
						var yamlFilesList = new HashSet<string> (Directory.GetFiles (dir, "*.yml").Where (y => new FileInfo(y).Length>0).Select (Path.GetFileNameWithoutExtension));
						var jsonFilesList = Directory.GetFiles (dir, "*.json").Select (Path.GetFileNameWithoutExtension).ToList();
                        
						// Read json only if yml does not exist
						var primaryKeyFiles = jsonFilesList.FindAll (json => !yamlFilesList.Contains (json)).ConvertAll( j => j + ".json");
						primaryKeyFiles.AddRange(yamlFilesList.Select (y => y + ".yml"));
						
						foreach (string entryPath in primaryKeyFiles) {
							var path = Path.Combine (dir, entryPath);
							// Skips files named only ".json" or ".yml".
							if (Path.GetFileNameWithoutExtension(path).Length == 0) continue;
							// Skip and add old instance if data file is older than root newerThan 
							if(newerThan.HasValue 
							   && new FileInfo(path).LastWriteTime < newerThan.Value
							   && rowMap.TryGetValue(Path.GetFileNameWithoutExtension(path), out object staleRow)
							  ) {
								// The existing instance is kept when the file is older than
								// newerThan and a row whose id matches the file name is already
								// loaded.
								tableArray.Add(staleRow);
								continue;
							}

							object value = null;
							string rowJson = null;
							try {
								rowJson = File.ReadAllText(path);
								if(string.IsNullOrEmpty(rowJson)) throw new Exception("File not found: " + path);
								bool isYaml = path.EndsWith(".yml");
								if (isYaml)
								{
								    try
								    {
								        rowJson = JsonSerializer(YamlDeserializer(rowJson));
								    }
								    catch (Exception ee)
								    {
								        // Some yaml files include "- serialize: properties" at end, try and load json instead
								        var altPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + ".json");
								        if (File.Exists(altPath))
								        {
								            if (onWarn != null) onWarn($"Failed to parse {path}, will try .json now. {ee}");
								            rowJson = File.ReadAllText(altPath);
								            isYaml = false;
								        }
								        else
								        {
								            throw ee;
								        }
								    }
								}
								
								// A result still typed as a dictionary means no type was resolved;
								// it is deserialized again with the flag off.
								value = ValvivexJson.Deserialize(rowJson, rowType,true);
								if(value is IDictionary)
								{
									value = ValvivexJson.Deserialize(rowJson, rowType, false);
									if(onWarn != null) onWarn("OneOf-object " + path + " had no type assigned, may require data migration to Valvivex v2, use \"mono Valvivex.exe [path-to-schema] -m [path-to-data]\"");
								}

								if (extensionsField != null)
								{
                                    ExtractExtensions(extensionsField, value, ref rowJson, JsonSerializer, JsonDeserializer);
								}
																
								object primaryKey = primaryKeyField.GetValue (value);
								if(onWarn != null) {
									if(primaryKey == null || string.Empty.Equals(primaryKey) || (primaryKeyElement.isNumeric && ((int)Convert.ChangeType(primaryKey,TypeCode.Int32))==0) ) {
										onWarn("Empty id at " + path);
									} else if (!string.Equals(primaryKey.ToString(),Path.GetFileNameWithoutExtension(path))) {
										onWarn("Key/filename mismatch in " + path + " -> " + primaryKey + "!=" + Path.GetFileNameWithoutExtension(path));
									}
								}
							
								tableArray.Add (value);
								if(isYaml && interceptor != null) {
									interceptor.JsonBridge_PostReadYaml(table.name, primaryKey.ToString(), value);
								}

								loaded = true;
							} catch (Exception ex) {
								string err = "Failed to load " + path + " rowType = " + rowType + " rowJson = " + rowJson;
								if (onError != null)
									onError (err + ": " + ex);
								else
									throw new Exception (err, ex);
							}
						}
					} else {
						// A missing table directory leaves the table empty.
						tableArray.Clear();
						if(onWarn != null) onWarn("Failed to find directory " + dir);
					}
					
					var array = Array.CreateInstance (rowType, tableArray.Count);
					int i = 0;
					foreach (var item in tableArray) {
						array.SetValue (item, i);
						i++;
					}
					
					tableField.SetValue (config, array);
				}
				
				return loaded;
			}
			
			public object ReadAll(Type configType)
			{
				object config = Activator.CreateInstance (configType);
				ReadAllInto (configType, config);
				return config;
			}
			
			/// <summary>
			/// All three readers always run; the result is true if any of them loaded something.
			/// ReadAll passes no newerThan, so everything is read.
			/// </summary>
			bool ReadAllInto(Type configType, object config, DateTime? newerThan = null)
			{
			    var loaded = false;
			    if (PopulateRootConfig(config, newerThan))
			    {
			        loaded = true;
			    }

				if(ReadDatabaseFields(config, newerThan)) {
					loaded = true;
				}

				if(ReadRootObjectFields(configType, config, newerThan)) {
					loaded = true;
				}

				return loaded;
			}			
		}
}
