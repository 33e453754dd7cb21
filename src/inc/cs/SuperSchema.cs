/*
 * Holds one package's top-level message and enum elements, registers them as named types in the
 * owning HyperSchema, and runs the build passes and checks that turn parsed schema data into
 * linked, checked type graphs. Build happens in two calls that must run in order: BuildLocal sorts
 * the elements, registers types, creates the tables of the database root message and forces
 * extension dictionaries to repeated; BuildExternal then adds oneOf and base-class fields,
 * resolves every field's table to a type and runs Validate. Every type lookup goes through the
 * container, so a name is only found once some schema has registered it. Problems are appended as
 * strings to a caller-owned list rather than thrown, except for duplicate type names and null
 * fields. The remaining methods use the resolved field metadata and reflection to walk live object
 * instances depth-first, passing a shared path stack to callbacks or iterators.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

/// <summary>
///
/// Stores a package of schemas, e.g. all schemas in the import path.
/// 
/// </summary>

namespace valvivex
{
	public class SuperSchema
	{
		public const string PACKAGE_FILE = "package.json";

		/// <summary>
		/// The HyperSchema that every GetType and GetMessage lookup is delegated to, and which
		/// AddType also registers into.
		/// </summary>
		public readonly HyperSchema Container;
		public readonly PackageElement Package;
		public readonly string Name;
		public readonly string PrimarySchemaPath;
		
		public string DefaultDataDir;

		/// <summary>
		/// Cache for GetRootMessage; BuildAutoDatabases also assigns it, and uses a non-null value
		/// to report a second database root.
		/// </summary>
		private MessageElement _rootMessage;
		
		/// <summary>
		/// Types registered by this schema only, keyed by bare name; AddType throws on a duplicate
		/// name.
		/// </summary>
		public readonly Dictionary<string, TypeElement> Types = new Dictionary<string, TypeElement>();
		public readonly List<TopLevelElement> elements = new List<TopLevelElement>();

		
		internal SuperSchema(HyperSchema container, PackageElement pkg, string schemaPath)
		{
			Container = container;
			Package = pkg;
			PrimarySchemaPath = schemaPath;
			// Name is the schema file name without directory or extension.
			Name = System.IO.Path.GetFileNameWithoutExtension(schemaPath);
			
		}
		
		public string PackageName { get { return Package.name; } }
		
		private static bool IsValidName(string name)
		{
			// Accepts C-style identifiers: a letter or underscore followed by letters, digits or
			// underscores, so "_a1" passes and "1a" or "a-b" fail.
			return System.Text.RegularExpressions.Regex.IsMatch(name, @"^[a-zA-Z_][a-zA-Z0-9_]*$");
		}

		/// <summary>
		/// Runs each check in turn and appends to problems without stopping on the first error, so
		/// one call reports every issue found.
		/// </summary>
		public void Validate(List<string> problems)
		{
			ValidateTags(problems);
			ValidateNames(problems);
			ValidateReferences(problems);
			ValidateBaseField(problems);
			ValidateExtensions(problems);
			ValidatePacked(problems);
		}
		
		/// <summary>
		/// Collects the other schemas that own a type referenced by any field of this schema's
		/// messages; it reads tableType, so it gives results only after ResolveReferences has run.
		/// </summary>
		public IEnumerable<SuperSchema> GetDependencies()
		{
			HashSet<SuperSchema> Dependencies = new HashSet<SuperSchema>();
			foreach(var element in elements)
			{
				var message = element.message;
				if(message == null)
					continue;
				
				foreach(var field in message.fields)
				{
					if(field.tableType != null && field.tableType.schema != null)
						Dependencies.Add(field.tableType.schema);
				}
			}
			// Self-references are dropped so a schema never lists itself, and null is dropped in
			// case it was ever added.
			Dependencies.Remove(this);
			Dependencies.Remove(null);
			return Dependencies;
		}
		
		public MessageElement GetReferringMessage(MessageElement message, FieldElement field)
		{
			return GetReferringType(message, field) as MessageElement;
		}

		public TypeElement GetReferringType(MessageElement message, FieldElement field)
		{
			// A field with no explicit tablePackage is looked up in its containing message's
			// package.
			return GetType(field.table, field.tablePackage ?? message.package.name);
		}
		
		public MessageElement GetMessage(string name, string packageName)
		{
			return GetType(name, packageName) as MessageElement;
		}
		
		/// <summary>
		/// With no package given, the lookup uses this schema's own package.
		/// </summary>
		public TypeElement GetType(string name, string packageName = null)
		{
			return Container.GetType(name, packageName ?? PackageName);
		}
		
		public MessageElement GetRootMessage()
		{
			// A null result is not cached, so while no root exists each call searches the elements
			// again.
			if(_rootMessage == null)
			{
				// The root is the first message with a non-null database array, even an empty one;
				// BuildAutoDatabases only counts a non-empty array.
				var rootElement = elements.Find(candidateElement => candidateElement.message != null && candidateElement.message.database != null);
				_rootMessage = rootElement == null ? null : rootElement.message;
			}
			return _rootMessage;
		}
		
		/// <summary>
		/// Requires a root message. The three GetRoot*Fields filters split the root's fields by
		/// (repeated, embedded) with no overlap: this one takes single scalars, Object takes single
		/// embedded and repeated scalars, Directory takes repeated embedded.
		/// </summary>
		public FieldElement[] GetRootFields()
		{
			return Array.FindAll(GetRootMessage().fields, f => f.contract != FieldContract.Repeated && f.type != FieldType.Embedded);
		}

		public FieldElement[] GetRootObjectFields()
		{
			return Array.FindAll(GetRootMessage().fields, 
			                     f => (f.contract != FieldContract.Repeated && f.type == FieldType.Embedded)
			                        || (f.contract == FieldContract.Repeated && f.type != FieldType.Embedded));
		}

		public FieldElement[] GetRootDirectoryFields()
		{
			// These are the tables that BuildAutoDatabases forces to repeated embedded.
			return Array.FindAll(GetRootMessage().fields, f => f.contract == FieldContract.Repeated && f.type == FieldType.Embedded);
		}

		private void ValidateBaseField(List<string> problems)
		{
			foreach(var element in elements)
			{
				if(element.message != null && element.message.baseField != null)
				{
					// The name in baseField must match one of the message's own fields.
					var f = element.message.fields.FirstOrDefault(item => item.name == element.message.baseField);
					if(f == null)
					{
						problems.Add(element.message.name + " base field " + element.message.baseField + " missing");
					}
				}
			}
		}

		private void ValidateTags(List<string> problems)
		{
			// Reused across messages and cleared before each one.
			var fieldClashes = new List<FieldElement>();
			
			foreach(var element in elements)
			{
				if(element.message != null)
				{
					fieldClashes.Clear();
					var indexes = new Dictionary<int, string>();
					var maxTag = 0;

					foreach(var field in element.message.fields)
					{
						// ForeignRoot fields are skipped entirely: they need no tag and do not
						// count toward maxTag.
						if(field.type == FieldType.ForeignRoot)
							continue;
						
						maxTag = Math.Max(maxTag, field.tag);
						if(field.tag == 0)
						{
							// Tag 0 counts as missing for message fields, unlike enum values,
							// where 0 is valid.
							problems.Add(element.message.name + "." + field.name + " tag missing!");
						}
						else if(indexes.ContainsKey(field.tag))
						{
							// e.g. internal inherits external, clash with external base class tag..
							if(indexes[field.tag] != field.name)
							{
								// A repeated tag with the same field name is accepted; only a
								// different name sharing a tag is a clash, and the first name seen
								// keeps the tag.
								fieldClashes.Add(field);
							}
						}
						else
						{
							indexes.Add(field.tag, field.name);
						}
					}
					// maxTag covers every checked field before any clash is reported. Example:
					// tags a=1, b=2, c=2 give maxTag 2, so c is reported as colliding with b, with
					// 3 as the next free tag.
					if(fieldClashes.Count > 0)
					{
						// in case we've already compared the highest tag number we need to go one up the count;
						maxTag++;
						foreach(var field in fieldClashes)
						{
							problems.Add(element.message.name + "." + field.name + 
							             " tag " + field.tag + " colliding with " +
							             indexes[field.tag] + ". The next largest available tag number is: " + maxTag);
						}
						fieldClashes.Clear();
					}
				}
				
				if(element.enumeration != null)
				{
					var indexes = new HashSet<int>();
					foreach(var value in element.enumeration.values)
					{
						// Enum values accept 0 and rejects only negatives; duplicates are found by
						// HashSet.Add returning false.
						if(value.tag < 0)
						{
							problems.Add(element.enumeration.name + "." + value.name + " tag missing or invalid! Don't use negative numbers.");
						}
						else if(!indexes.Add(value.tag))
						{
							problems.Add(element.enumeration.name + "." + value.name + " tag " + value.tag + " duplicate!");
						}
					}
				}
			}
		}

		/// <summary>
		/// Packing is allowed only on repeated fields, and is refused for enum fields.
		/// </summary>
		private void ValidatePacked(List<string> problems)
		{
			foreach(var element in elements)
			{
				if(element.message != null)
				{
					foreach(var field in element.message.fields)
					{
						if(field.packed && !field.IsRepeated)
						{
							problems.Add("Only repeated fields can be packed: " + element.message.name + " '" + field.name + "'");
						}

						if(field.packed && field.type == FieldType.Enumeration)
						{
							problems.Add("Sorry I was lazy, please add packing support for enums, it'll save you maybe 50% data, only CS support needed: " + 
							             element.message.name + " '" + field.name + "'");

						}
					}
				}
			}
		}

		/// <summary>
		/// Also checks enum defaults and tags; a duplicate enum tag is reported both here and in
		/// ValidateTags.
		/// </summary>
		private void ValidateNames(List<string> problems)
		{
			foreach(var element in elements)
			{
				if(element.message != null)
				{
					if(!IsValidName(element.message.name))
					{
						problems.Add("Invalid message name: '" + element.message.name + "'");
					}
					
					foreach(var field in element.message.fields)
					{
						if(!IsValidName(field.name))
						{
							problems.Add(element.message.name + " invalid value name: '" + field.name + "'");
						}
					}
				}
				if(element.enumeration != null)
				{
					var enumeration = element.enumeration;
					if(!IsValidName(enumeration.name))
					{
						problems.Add("Invalid field name: '" + enumeration.name + "'");
					}
					
					if(enumeration.values.Length == 0)
					{
						problems.Add("Enumeration '" + enumeration.name + "' has no values.");
					}
					
					if(string.IsNullOrEmpty(enumeration.defaultValue))
					{
						problems.Add("Enumeration '" + enumeration.name + "' requires default value.");
					}
					else if(Array.Find(enumeration.values, e => e.name == enumeration.defaultValue) == null)
					{
						problems.Add("Enumeration '" + enumeration.name + "' has invalid default value: '" + enumeration.defaultValue + "'.");
					}
					
					var tags = new List<int>();
					foreach(var value in enumeration.values)
					{
						if(!IsValidName(value.name))
						{
							problems.Add("Enumeration '" + enumeration.name + " invalid value name: '" + value.name + "'");
						}
						if(value.tag < 0)
						{
							problems.Add("Enumeration '" + enumeration.name + " invalid tag name: '" + value.name + "'");
						}
						else if(tags.Contains(value.tag))
						{
							problems.Add("Enumeration '" + enumeration.name + " tag conflict: '" + value.tag + "'");
						}
						// Every tag is recorded, including negative ones, so a second equal
						// negative tag gives only the invalid-tag message.
						tags.Add(value.tag);
					}
				}
			}
		}
		

		internal void BuildLocal(List<string> problems)
		{
			// Orders elements by message name, else enum name; an element with neither gets the
			// empty string and sorts first. string.CompareTo uses the current culture's rules.
			elements.Sort((x,y) => 
			              {
				var xName = x.message == null ? x.enumeration == null ? string.Empty : x.enumeration.name : x.message.name;
				var yName = y.message == null ? y.enumeration == null ? string.Empty : y.enumeration.name : y.message.name;
				return xName.CompareTo(yName);
			});
			
			foreach(var element in elements)
			{
				element.Sort();
			}
			
			// Types must be registered before BuildAutoDatabases, whose GetMessage calls resolve
			// through the container.
			BuildTypes();
			BuildAutoDatabases(problems);
			FixFields();
		}
		
		internal void BuildExternal(List<string> problems)
		{
			// oneOf fields are added to fields arrays first so that ResolveReferences then
			// resolves them along with the rest; Validate runs last on the linked result.
			BuildAutoOneOf(problems);
			ResolveReferences(problems);
			Validate(problems);
		}
		
		internal void ResolveReferences(List<string> problems)
		{
			// resolve pointers
			foreach(var element in elements)
			{
				var message = element.message;
				if(message != null)
				{
					foreach(var field in message.fields)
					{
						// Parent is set here for every field; GetElementStack and WalkEmbedded
						// read it later.
						field.Parent = message;

						var packageName = field.tablePackage ?? message.package.name;

						// A tableType already set, for example by BuildAutoOneOf, is kept rather
						// than looked up again.
						var referringType = field.tableType ?? GetReferringType(message, field);
						
						if(field.type == FieldType.Embedded)
						{	
							if(referringType == null)
							{
								// && binds tighter than ||, so this matches a local message or a
								// local enum with the bare table name, ignoring packages.
								var match = elements.Find(o => o.message != null && o.message.name == field.table || o.enumeration != null && o.enumeration.name == field.table);
								
								if(match != null)
								{
									if(match.enumeration != null)
									{
										referringType = match.enumeration;
									}
									else
									{
										referringType = match.message;
									}
									
									// A local enum reached with a tablePackage gets that package
									// prefixed with this schema's package, e.g. PackageName "game"
									// and tablePackage "items" become "game.items", because later
									// steps expect full package names.
									if(referringType is EnumElement && !string.IsNullOrEmpty(field.tablePackage))
									{
										// you can refer to enumerations in other packages that have been included
										// via imports. OR in the current package. That is the reason for the hacky fix here:
										// later in the pipeline enum paths are assumed to have -complete- packagenames
										// as is the case with normal fields.
										// I doubt that folks will want to unravel this hells loop of needless complexity
										// including me, but this does end up reducing huge amounts of auto-schema
										// building code.
									
										field.tablePackage = PackageName + "." + field.tablePackage;
									}
								}
							}
							
							// Horrendously backwards compatible hack.
							if(referringType == null && field.table.EndsWith("TO"))
							{
								// A table name ending in "TO" is retried without the suffix, e.g.
								// "PlayerTO" as "Player"; the field is renamed only if that lookup
								// succeeds.
								var temporaryName = field.table.Substring(0, field.table.Length - 2);
								referringType = GetType(temporaryName, packageName);
								if(referringType != null)
								{
									field.table = temporaryName;
								}
							}
							
							if(referringType == null)
							{
								problems.Add("Type not found: " + field.table + " in " + packageName 
								             + " - referenced from " + PackageName + " -> " + message.name + " -> " + field.name);
							}
							else if(referringType is EnumElement)
							{
								// An embedded field that resolves to an enum is changed to
								// Enumeration, so the enum checks below run for it too.
								field.type = FieldType.Enumeration;
							}
						}
						
						if(field.type == FieldType.Enumeration)
						{
							var enumType = referringType as EnumElement;
							if(enumType != null)
							{
								if(field.defaultValue == null)
								{
									// A field without its own default takes the enum's default
									// value.
									field.defaultValue = enumType.defaultValue;
								}
								
								// The default must be one of the enum's value names; the cast
								// assumes defaultValue holds a string.
								if(Array.Find(enumType.values, e => e.name == (string)field.defaultValue) == null)
								{
									problems.Add(message.name + "." + field.name + " has invalid defaultValue: " + field.defaultValue);
								}
							}
							else
							{
								problems.Add(message.name + "." + field.name + " refers to non-enum " + field.table);
							}
						}
						
						// Stored even when null, so a failed lookup leaves tableType unresolved
						// rather than holding an old value.
						field.tableType = referringType;
					}
				}
			}
		}
		
		private void ValidateReferences(List<string> problems)
		{
			var rootMessage = GetRootMessage();
			foreach(var element in elements)
			{
				if(element.message != null)
				{
					foreach(var field in element.message.fields)
					{
						// Primary-key rules apply only when this schema has a database root; the
						// key must be a String or Uint32 and not repeated.
						if(element.message.primaryKey == field.name && rootMessage != null)
						{
							if(field.type != FieldType.String && field.type != FieldType.Uint32)
							{
								problems.Add("Only support strings or numerics for primary keys: " + element.message.name + "." + field.name);
							}
							
							if(field.contract == FieldContract.Repeated)
							{
								problems.Add("Primary keys cannot be repeated: " + element.message.name + "." + field.name);
							}
						}
						
						if(field.type == FieldType.Reference)
						{
							var tableMessage = field.tableMessage;
							if(tableMessage != null)
							{
								// The referenced table is looked up among the database fields of
								// the root message of the schema that owns the referenced type.
								var rootTable = tableMessage.schema.GetRootMessage();

								var refereeField = rootTable.GetDatabaseField(field.table, field.tableField);
								if(refereeField == null)
								{
									if(string.IsNullOrEmpty(field.tableField))
									{
										problems.Add(element.message.name + "." + field.name + 
										             " column to non-existant table column " + field.table + "." + field.column);
									}
									else
									{
										problems.Add(element.message.name + "." + field.name + 
										             " column to non-existant table column " + field.table + "." + field.column +
										            " (tableField:" + field.tableField + ")");
									}
								}
								else if(string.IsNullOrEmpty(field.tableField) && Array.Exists(tableMessage.schema.GetRootMessage().fields, 
								                                              f => f.contract == FieldContract.Repeated 
								                                              && f.type == FieldType.Embedded
								                                              && f != refereeField
								                                              && f.table == refereeField.table))
								{
									problems.Add(element.message.name + "." + field.name + "'s reference type " 
									             + field.table + " has more than one table, please specify tableField in reference.");
								}
							}
							else
							{
								problems.Add(element.message.name + "." + field.name + 
								             " column to non-existant table column " + field.table + "." + field.column);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Each non-ForeignRoot root field with a table must resolve to a message; GetMessage uses
		/// "as", so a table that is an enum also fails here.
		/// </summary>
		private void ValidateExtensions(List<string> problems)
		{
			var rootMessage = GetRootMessage();
			if(rootMessage == null)
				return;

			foreach(var field in rootMessage.fields)
			{
				if(field.type == FieldType.ForeignRoot)
					continue;

				var table = field.table;
				if(table == null)
					continue;

				var message = GetMessage(field.table, field.tablePackage ?? rootMessage.package.name);
				if(message == null)
				{
					problems.Add("Couldn't find message " + field.table);
				}
			}
		}
				
		private void BuildTypes()
		{
			foreach(var element in elements)
			{
				// Null elements are logged to stderr and skipped rather than failing the build.
				if(element != null)
				{
					if(element.enumeration != null)
					{
						AddType(element.enumeration);
					}
					if(element.message != null)
					{
						AddType(element.message);
					}
				}
				else
				{
					Console.Error.WriteLine("Empty element");
				}
			}
		}

		private void FixFields()
		{
			foreach(var element in elements)
			{
				if(element.message != null)
				{
					foreach(var field in element.message.fields)
					{
						// Extension dictionaries are stored as repeated fields, whatever contract
						// the schema gave them.
						if(field.type == FieldType.ExtensionDictionary)
						{
							// createds dictionary row
							field.contract = FieldContract.Repeated;
						}
					}
				}
			}
		}

		private void BuildAutoDatabases(List<string> problems)
		{
			foreach(var element in elements)
			{
				// Only messages with a non-empty database array count as a root; the first one is
				// kept and every later one is reported.
				if(element.message != null && element.message.database != null && element.message.database.Length > 0)
				{
					if(_rootMessage != null)
					{
						problems.Add("Multiple database root found. " + _rootMessage.name + " VS " + element.message.name);
					}
					else
					{
						_rootMessage = element.message;
					}

					Console.Out.WriteLine("Processing " + element.message.name);

					// force some consistency in root message.
					var versionField = Array.Find(element.message.fields, f => f.name == "version");
					// The root must have a String field named exactly "version".
					if(versionField == null || versionField.type != FieldType.String)
					{
						problems.Add("Root database schema '" + element.message.name + "' requires a String field named 'version' for consistancy.");
					}
					
					// Each database entry is turned into a repeated embedded table field on the
					// root message.
					foreach(var field in element.message.database)
					{
						field.contract = FieldContract.Repeated;
						field.type = FieldType.Embedded;
						
						var packageName = field.tablePackage ?? element.message.package.name;
						var message = GetMessage(field.table, packageName);
						
						if(message == null)
						{
							problems.Add("Message not found for " + packageName + " - " + field.table);
							continue;
						}
						
						// A table type without a primary key is reported and skipped, since the
						// index below is built from that key.
						if(message.GetPrimaryKey() == null)
						{
							problems.Add("Database table has no primary. table name: '" + field.name + "' for type: " + packageName + " - " + field.table + " - You can just add a field named 'id'");
							continue;
						}
						
						// Adds the entry to the root's fields unless a field with the same tag and
						// table is already there; the index goes on whichever field is returned.
						var embField = EnsureFieldExists(element.message, field);
						
						// The index name is built from the singular field name, "By" and the key
						// name, via the Utils helpers, and indexes only the primary key column.
						var index = new IndexField
						{
							name = Utils.LowerInitial(Utils.ToSingular(field.name) + "By" + Utils.UpperInitial(message.GetPrimaryKey().name)),
							fields = new string[]{ message.GetPrimaryKey().name }
						};
						
						// Skipped when an index of that name exists, so building twice adds no
						// duplicate index.
						if(embField.indexes.Count(i => i.name == index.name) == 0)
						{
							embField.AddIndex(index);
						}
					}
				}
			}
		}
		
		private void BuildAutoOneOf(List<string> problems)
		{
			foreach(var element in elements)
			{
				// create oneOf fields for base class inheritance.
				if(element.message != null)
				{

					// A derived message with a base class and a non-zero baseClassTag gets an
					// embedded oneOf field in its base message, named after the derived type.
					if(element.message.baseClass != null && element.message.baseClassTag != 0)
					{
						// if the base message package is different, we need to disambiguate the package name, but also
						// ensure that this graph node stays unique..
						var basePackage = element.message.package.name;
						// The base package is baseClassPackage when set, otherwise the derived
						// message's own package.
						if(element.message.baseClassPackage != null)
						{
							basePackage = element.message.baseClassPackage;
						}
						if(basePackage == null)
						{
							problems.Add("Missing package from " + element.message.name);
							continue;
						}
						// Package name may not be correct!
						var baseMessage = GetMessage(element.message.baseClass, basePackage);
						if(baseMessage == null)
						{
							problems.Add("Can't find baseMessage " + element.message.baseClass + " package for " + element.message.name);
							continue;
						}
													
						FieldElement match = null;
						if(baseMessage.oneOf != null)
						{
							match = Array.Find(baseMessage.oneOf, oneOf => oneOf.table == element.message.name);
							// An existing entry with a different tag is reported but still used.
							if(match != null && match.tag != element.message.baseClassTag && problems != null)
							{
								problems.Add("Mismatch of " + element.message.name 
								             + " baseClassTag " + element.message.baseClassTag + " and tag found in " 
								             + element.message.baseClass + " " + match.tag);
									
							}
						}
						else
						{
							// An empty array lets the Length read below work when the base had no
							// oneOfs.
							baseMessage.oneOf = new FieldElement[0];
						}

						if(match == null)
						{
							// we need to add to the existing oneofs as we might be from another schema.
							var oldOneOf = baseMessage.oneOf.Length;
							Array.Resize(ref baseMessage.oneOf, oldOneOf + 1);
							string packageName = null;
							// If the base lives in another package, the new entry names its
							// table's package explicitly, since lookups default to the containing
							// message's package.
							if(element.message.package.name != baseMessage.package.name)
							{
								// because we're not referring to the context, we need to be absolute.
								packageName = baseMessage.package.name;
							}

							baseMessage.oneOf[oldOneOf] = match = new FieldElement 
							{ 
								type = FieldType.Embedded, 
								table = element.message.name, 
								tablePackage = packageName, 
								tag = element.message.baseClassTag,
								oneOfType = true,
								tableType = element.message,
								Parent = baseMessage
							};
						}
						
						// These settings are applied to both found and new entries, so a oneOf
						// entry listed in the schema ends up with the same shape as one made here.
						match.oneOfType = true;
						match.contract = FieldContract.Optional;
						match.name = match.table;
						match.type = FieldType.Embedded;

						// The oneOf entry is also made a real field of the base message, so
						// walkers and validators see it.
						EnsureFieldExists(baseMessage, match);
						
						// Once the entry is in place, a cross-package entry is pointed at the
						// derived message's package, so deeper inheritance chains resolve from it.
						if(baseMessage.package.name != element.message.package.name)
						{
							// remember that AFTER we "add" a oneOf field in another, to be able to support deep
							// inheritance, we change the type to the same package namespace as the containing class.
							match.tablePackage = element.message.package.name;
						}
					}


					// ensure oneOfs exist 
					if(element.message.oneOf != null)
					{
						// Each listed oneOf is resolved, normalized to an optional embedded field
						// named after its table, and added to the message's fields.
						foreach(var field in element.message.oneOf)
						{
							var oneOfType = GetMessage(field.table, field.tablePackage ?? element.message.package.name);
							if(oneOfType == null)
							{
								problems.Add("Can't find oneOf link from " + element.message.name + " to " + field.table);
							}
							else
							{
								field.oneOfType = true;
								field.contract = FieldContract.Optional;
								field.name = field.table;
								field.tableType = oneOfType;
								field.Parent = element.message;
								
								field.type = FieldType.Embedded;
								
								EnsureFieldExists(element.message, field);
								
								// The target gets this message as base class only if it has none
								// already.
								if(oneOfType.baseClass == null)
								{
									oneOfType.baseClass = element.message.name;
								}
								
								if(oneOfType.package != null)
								{
									// For a target in another package, the target records this
									// schema's package as its base package and the field records
									// the target's package.
									if(oneOfType.package.name != PackageName)
									{
										oneOfType.baseClassPackage = PackageName;
										field.tablePackage = oneOfType.package.name;
									}
								}
								else
								{
									// A target without a package takes the package of the message
									// that lists it.
									oneOfType.package = element.message.package;
								}
							}
						}
					}
				}
			}
		}

		private FieldElement EnsureFieldExists(MessageElement message, FieldElement embField)
		{
			if(message.fields == null)
			{
				message.fields = new FieldElement[0];
			}

			// A null entry would break the tag and table match below, so it is thrown as a corrupt
			// schema.
			if(message.fields.Contains(null))
			{
				throw new Exception("The message has a null field " + message.name + ". Do you have a corrupt schema definition? check for a missing element yo ',  ,' ");
			}

			// Fields are matched by tag and table together, not by name.
			var field = Array.Find(message.fields, m => m.tag == embField.tag 
			                       && m.table == embField.table);
			if(field == null)
			{
				// Arrays are fixed size, so a copy one longer is made and assigned back; the
				// passed field object itself is appended.
				var oldField = message.fields;
				Array.Resize(ref oldField, message.fields.Length + 1);
				field = oldField[message.fields.Length] = embField;
				message.fields = oldField;
			}
			else
			{
				// because we force a (oneof first) in-order construction..
				// if we are a oneOf and we're not the first (base class), oneOfType won't be set..
				field.oneOfType = embField.oneOfType;
			}
			return field;
		}

		private void AddType(TypeElement typeElement)
		{
			typeElement.package = Package;
			typeElement.schema = this;
			// Package and schema are set before the duplicate check, so a rejected type still has
			// them set.
			if(Types.ContainsKey(typeElement.name))
			{
				throw new Exception("Multiple types with the same name in schema. " + typeElement.name);
			}
			Types.Add(typeElement.name, typeElement);
			Container.AddType(typeElement);
		}

		// this destroys all ancestor fields and just gives you target field and parents..
		public List<FieldElement> GetElementStack(MessageElement message, string pathStr, bool skipBaseFields = true)
		{
			// Splits a dotted path such as "stats.health" and finds each part among the current
			// message's fields, including those from GetAllFields(null).
			var parts = pathStr.Split('.');
			var elementStack = new List<FieldElement>(parts.Length);
			foreach(var pathPart in parts)
			{
				var field = Array.Find(message.GetAllFields(null), candidateField => candidateField.name == pathPart);
				if(field == null)
				{
					throw new Exception("Invalid path '" + pathStr + "' - couldn't find " + pathPart + " in " + message.name);
				}

				// don't cache dereferenced messages as we may have polymorphic containers with base classes/oneof's.
				if(!string.IsNullOrEmpty(field.table))
				{
					// A part with a table moves the lookup into the referenced message for the
					// next part; the lookup is repeated each time rather than cached.
					message = GetReferringMessage(message, field);
				}

				// With skipBaseFields, fields that are their parent's baseField or carry the
				// parent's baseClassTag are left out of the result but still followed. Parent must
				// be set, which ResolveReferences does.
				if(!skipBaseFields || (field.Parent.baseField != field.name && field.Parent.baseClassTag != field.tag))
					elementStack.Add(field);
			}
			return elementStack;
		}

		/// <summary>
		/// Yields one path per leaf field, depth-first, going into single embedded fields but not
		/// repeated ones. Each yield is the same list, changed after the consumer advances, so
		/// callers must copy it to keep it.
		/// </summary>
		public IEnumerable<List<FieldElement>> WalkEmbedded(MessageElement message, List<FieldElement> elementStack = null)
		{
			if(elementStack == null)
			{
				elementStack = new List<FieldElement>();
			}

			foreach(var columnField in message.GetAllFields(null))
			{
				elementStack.Add(columnField);
				// Don't bother with repeated fields, you'd be crazy to want to continue down their path.
				if(columnField.type == FieldType.Embedded && columnField.contract != FieldContract.Repeated)
				{
					foreach(var childValue in WalkEmbedded(GetReferringMessage(message, columnField), elementStack))
					{
						yield return childValue;
					}
				}
				else
				{
					yield return elementStack;
				}

				// Pops this field whether it was a leaf or a subtree, keeping the stack in step
				// with the recursion.
				elementStack.RemoveAt(elementStack.Count - 1);
			}

		}

		/// <summary>
		/// Calls back for every field path; for a single embedded field the callback's return
		/// decides whether its children are visited, while leaf returns are ignored.
		/// </summary>
		public void WalkEmbedded(MessageElement message, Func<List<FieldElement>, bool> callback, List<FieldElement> elementStack = null)
		{
			if(elementStack == null)
			{
				elementStack = new List<FieldElement>();
			}

			foreach(var columnField in message.GetAllFields(null))
			{
				var startCount = elementStack.Count;
				elementStack.Add(columnField);

				// The base-class wrapper field is matched by baseClassTag or baseField name.
				var skipField = message.baseClassTag == columnField.tag  ||  message.baseField == columnField.name;

				// Don't bother with repeated fields, you'd be crazy to want to continue down their path.
				if(columnField.type == FieldType.Embedded && columnField.contract != FieldContract.Repeated)
				{
					if(callback(elementStack))
					{
						// The wrapper is popped before going in, so the child fields' paths read
						// as if they belonged to this message.
						if(skipField)
							elementStack.RemoveAt(startCount);
						WalkEmbedded(GetReferringMessage(message, columnField), callback, elementStack);
					}
				}
				else
				{
					callback(elementStack);
				}

				// Truncates back to the count seen before this field, whether or not the wrapper
				// was already removed.
				while(elementStack.Count > startCount)
				{
					elementStack.RemoveAt(startCount);
				}
			}
		}

		public object CreateInstance(Type type, MessageElement message)
		{
			// Strings get an empty value since Activator needs a parameterless constructor, which
			// string lacks.
			if(type == typeof(string))
				return string.Empty;
			object obj = Activator.CreateInstance(type);

			PopulateDefault(obj, message);

			return obj;
		}

		/// <summary>
		/// Only required embedded fields with reflection info are filled, each with a new instance
		/// that is itself filled, so nested required children are built too.
		/// </summary>
		public void PopulateDefault(object obj, MessageElement message)
		{
			if(message != null)
			{
				foreach(var field in message.fields)
				{
					if(field.type == FieldType.Embedded
					   && field.contract == FieldContract.Required
					   && field.field != null)
					{
						field.field.SetValue(obj, CreateInstance(field.field.FieldType, GetReferringMessage(message, field)));
					}
				}
			}
		}

		/// <summary>
		/// One entry in a walk path: the field, its current value, and the list index, -1 when the
		/// entry is not a list item. The first stack entry has no field and holds the walked root
		/// object.
		/// </summary>
		public class IterateObject
		{
			public FieldElement field;
			public object value;
			public int index = -1;

			/// <summary>
			/// Checked in order: collection name, key value of keyed embedded types, list index,
			/// field name. A list item of a keyed type is therefore named by its key, not its
			/// position.
			/// </summary>
			public string GetPathElement()
			{
				// I think in a general databinder we can't use Item based indexes as they may change between collection manipulations.
				if(field == null)
					return null;
				if(field.contract == FieldContract.Repeated && index == -1)
					return field.name;

				if(field.type == FieldType.Embedded && field.tableMessage != null && !string.IsNullOrEmpty(field.tableMessage.primaryKey))
				{
					var primaryKey = field.tableMessage.GetPrimaryKey();
					if(primaryKey != null)
					{
						if(primaryKey.field != null)
							return string.Empty + primaryKey.field.GetValue(value);
					}
				}

				if(field.contract == FieldContract.Repeated && index >= 0)
					return index.ToString();

				return field.name;
			}

			/// <summary>
			/// Like GetPathElement but the list index comes first. Example: an item at index 2 with
			/// key "abc" gives "2" here and "abc" from GetPathElement.
			/// </summary>
			public string GetIndexedPathElement()
			{
				if(field == null)
					return null;
				if(field.contract == FieldContract.Repeated && index >= 0)
					return index.ToString();
				if(field.contract == FieldContract.Repeated && index == -1)
					return field.name;

				if(field.type == FieldType.Embedded 
				   && field.tableMessage != null
				   && !string.IsNullOrEmpty(field.tableMessage.primaryKey)
				   && value != null)
				{
					var primaryKey = field.tableMessage.GetPrimaryKey();
					if(primaryKey != null)
					{
						if(primaryKey.field != null)
							return string.Empty + primaryKey.field.GetValue(value);
					}
				}

				return field.name;
			}
		}

		/// <summary>
		/// Flags, so UpdatedDontRecurse is 3 and each bit is tested on its own.
		/// </summary>
		[Flags]
		public enum WalkResult
		{
			Continue = 0,
			DontRecurse = 1,
			Updated = 2,
			UpdatedDontRecurse = DontRecurse | Updated
		}

		/// <summary>
		/// Calls operation for each field holding reflection info with the path so far, then for
		/// each list item. Updated writes the value back and DontRecurse stops the descent into
		/// embedded values; the collection-level return of a repeated field is not consulted.
		/// </summary>
		public void WalkAll(MessageElement message, object obj, Func<List<IterateObject>, WalkResult> operation, List<IterateObject> stack = null)
		{
			if(obj == null)
				return;

			if(stack == null)
			{
				stack = new List<IterateObject>();
				stack.Add(new IterateObject{ value = obj });
			}

			foreach(var field in message.GetAllFields(obj))
			{
				if(field.field == null)
					continue;
				
				// The value is read once, before the operation, and changes the operation makes go
				// through this entry's value.
				var currentIterator = new IterateObject{ field = field, value = field.field.GetValue(obj) };
				
				var stackOffset = stack.Count;
				stack.Add(currentIterator);

				var result = operation(stack);

				if(field.contract == FieldContract.Repeated)
				{
					// A repeated field's value must implement IList; items are changed in place by
					// index.
					var list = (IList)currentIterator.value;
					
					for(int i = 0; i < list.Count; i++)
					{
						var childIterator = new IterateObject{ field = field, value = list[i], index = i};

						var stackCount = stack.Count;
						stack.Add(childIterator);
						
						result = operation(stack);

						if((result & WalkResult.Updated) != 0)
						{
							// Writes the item back so operation can replace it, e.g. a value type
							// or a new object.
							list[i] = childIterator.value;
						}
						
						if(field.type == FieldType.Embedded && (result & WalkResult.DontRecurse) == 0)
						{
							WalkAll(field.tableMessage, childIterator.value, operation, stack);
						}
						
						stack.RemoveAt(stackCount);
					}
					
					if(currentIterator.value != null)
					{
						// because this could be a readonly property
						field.field.SetValue(obj, currentIterator.value);
					}
				}
				else
				{
					if((result & WalkResult.Updated) != 0)
					{
						// I made a mistake, and am assuming values all the way up the chain are non-null - which they might not be. A lot of evil code might be needed to fix this.
						var parent = stack[stackOffset - 1].value;
						field.field.SetValue(parent, currentIterator.value);
					}
					
					// DontRecurse is used typically in arrays of primitives 
					if(field.type == FieldType.Embedded && (result & WalkResult.DontRecurse) == 0)
					{
						WalkAll(field.tableMessage, currentIterator.value, operation, stack);
					}
				}

				stack.RemoveAt(stackOffset);
			}
		}

		/// <summary>
		/// Lazily yields the shared stack at each leaf value. Unlike WalkAll it reads
		/// message.fields directly, and a repeated field must have reflection info because its
		/// value is cast without a null check.
		/// </summary>
		public IEnumerable<List<IterateObject>> IterateObjectRecursive(MessageElement message, object obj, List<IterateObject> stack = null)
		{
			if(obj == null)
				yield break;

			if(stack == null)
			{
				stack = new List<IterateObject>();
				stack.Add(new IterateObject{ value = obj });
			}

			foreach(var field in message.fields)
			{
				var currentIterator = new IterateObject{ field = field };
				{
					var stackCount = stack.Count;
					stack.Add(currentIterator);
					
					if(field.contract == FieldContract.Repeated)
					{
						var list = (IList)field.field.GetValue(obj);

						for(int i = 0; i < list.Count; i++)
						{
							// The index starts at -1 and is increased before use, so the first
							// item read is at 0.
							currentIterator.index++;
							currentIterator.value = list[currentIterator.index];

							if(field.type == FieldType.Embedded)
							{
								foreach(var childValue in IterateObjectRecursive(field.tableMessage, currentIterator.value, stack))
								{
									yield return childValue;
								}
							}
							else
							{
								yield return stack;
							}
						}
					}
					else if(field.field != null)
					{
						currentIterator.value = field.field.GetValue(obj);
						
						if(field.type == FieldType.Embedded)
						{
							foreach(var childValue in IterateObjectRecursive(field.tableMessage, currentIterator.value, stack))
							{
								yield return childValue;
							}
						}
						else
						{
							yield return stack;
						}
					}

					// Popped after all yields for this field, so a consumer sees the stack valid
					// only until it advances.
					stack.RemoveAt(stackCount);
				}
			}
		}

		// this has the benefit of being easy to break out of transforms. Non-updaated results are thrown away.
		// once it hits the end of a path, it must return true to commit the updated object.
		public void TransformAll(object root, Func<List<IterateObject>, bool> transform)
		{
			// Walks from the root message, so GetRootMessage must find one. The write happens
			// before the iterator moves on, while the stack still describes this path.
			foreach(var iterate in IterateObjectRecursive(GetRootMessage(), root))
			{
				if(transform(iterate))
				{
					// The last entry is the changed leaf; the one below it holds the object or
					// list that owns it.
					var target = iterate[iterate.Count - 1];
					var source = iterate[iterate.Count - 2].value;

					if(target.field.contract == FieldContract.Repeated)
					{
						var list = (IList)target.field.field.GetValue(source);
						// A repeated leaf is written back into its list at the entry's index.
						list[target.index] = target.value;
					}
					else
					{
						target.field.csSetValue(source, target.value);
					}
				}
			}
		}
	}
}
