/*
 * Models a code-generation schema of packages, messages, enumerations and fields that is
 * serialized with JsonFx, where DefaultValue marks values left out of the JSON and JsonIgnore
 * marks links rebuilt in memory. From that model it derives names, types and literal text for
 * generated Scala code, and it reaches matching C# types through reflection. A TopLevelElement
 * wraps one package, message or enum, and each TypeElement points to its PackageElement and
 * SuperSchema. A FieldElement points back to its Parent message and to the tableType it
 * references. Many of its scala* properties go through the root message of the referenced type's
 * schema to find a primary key, so Parent, tableType and schema must be linked before those
 * properties are read.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using JsonFx.Json;

namespace valvivex {
    /// <summary>
    /// Base of every schema node, holding the comment and deprecated flag; Sort is a do-nothing
    /// hook that subclasses may override.
    /// </summary>
    public abstract class SchemaElement
    {
        [DefaultValue(null)]
        public string comment;

        [DefaultValue(false)]
        public bool deprecated;

        public virtual void Sort()
        {
        }
    }

    /// <summary>
    /// Holds a single top-level definition; the other two members are expected to stay null.
    /// </summary>
    public class TopLevelElement : SchemaElement
    {
        [DefaultValue(null)]
        public PackageElement package;

        [DefaultValue(null)]
        public MessageElement message;

        [DefaultValue(null)]
        public EnumElement enumeration;

        [DefaultValue(null)]
        public string[] dependencies;

        /// <summary>
        /// Checks package, then message, then enumeration, so the first non-null one wins: if both
        /// package and message are set the result is "package". With none set it returns null, and
        /// ToString returns null too.
        /// </summary>
        public string GetFilename()
        {
            if (package != null)
            {
                return "package";
            }
            else if (message != null)
            {
                return message.name;
            }
            else if (enumeration != null)
            {
                return enumeration.name;
            }
            return null;
        }

        /// <summary>
        /// Calls Sort on each child that is set; the package and enum types inherit the base no-op
        /// and MessageElement overrides it with an empty body, so nothing is reordered.
        /// </summary>
        public override void Sort()
        {
            if (package != null) package.Sort();
            if (message != null) message.Sort();
            if (enumeration != null) enumeration.Sort();
        }

        public override String ToString()
        {
            return GetFilename();
        }
    }


    public class PackageElement: SchemaElement
    {
        public string name;

        [DefaultValue(null)]
        public string containerName;
        
        /// <summary>
        /// Starts true and has no DefaultValue attribute.
        /// </summary>
        public bool crossReferencing = true;

        public string dataDir;

        /// <summary>
        /// Raw proto text kept in memory only, never written to JSON.
        /// </summary>
        [JsonIgnore]
        public string SourceProtoText;

        /// <summary>
        /// Takes the text after the last dot, e.g. "a.b.c" gives "c"; with no dot LastIndexOf
        /// returns -1, so Substring(0) yields the whole name.
        /// </summary>
        public string shortName
        {
            get
            {
                return name != null ? name.Substring(name.LastIndexOf(".") + 1) : null;
            }
        }
    }

    public abstract class TypeElement : SchemaElement
    {
        public string name;

        [JsonIgnore]
        public PackageElement package;

        /// <summary>
        /// Name used on the protobuf side; MessageElement overrides it to add "TO".
        /// </summary>
        [JsonIgnore]
        public virtual string protobufName
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// Cached C# type, set directly or by the container's resolution pass.
        /// </summary>
        Type _type;

        /// <summary>
        /// Ensures the lazy resolution in the type getter is attempted at most once per element.
        /// </summary>
        bool triedToResolveType;

        [JsonIgnore]
        public Type type
        {
            // The flag is set before ResolveTypes runs, so a read of type during that pass does
            // not start it again. If the pass leaves _type null, later reads return null without
            // retrying. If schema or Container is still null at the first read, the flag stays
            // false and a later read can still resolve.
            get
            {
                if (_type == null && !triedToResolveType && schema != null && schema.Container != null)
                {
                    triedToResolveType = true;
                    schema.Container.ResolveTypes(null, false);
                }
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        /// <summary>
        /// Only this assembly can set it; the type getter, referenceInRoot and
        /// MessageElement.GetAllFields all depend on it.
        /// </summary>
        [JsonIgnore]
        public SuperSchema schema { get; internal set; }
    }

    public class EnumElement : TypeElement
    {
        public string parentClassName;

        public string defaultValue;

        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public EnumValueElement[] values = new EnumValueElement[] { };

        public bool minimizeType = false;
    }

    public class EnumValueElement : SchemaElement
    {
        public string name;
        /// <summary>
        /// Starts at -1 instead of the int default of 0.
        /// </summary>
        public int tag = -1;
    }

    public class FieldElement : SchemaElement
    {
        /// <summary>
        /// Suffixes the field getter adds to find the C# member: reference fields try name + "_id",
        /// and DateTime or Duration fields try name + "Msecs".
        /// </summary>
        public const string REFERENCE_SUFFIX = "_id";
        public const string MSECS_SUFFUX = "Msecs";

        [DefaultValue(FieldContract.Optional)]
        public FieldContract contract;

        [DefaultValue(FieldType.String)]
        public FieldType type = FieldType.String;

        public int tag;

        [DefaultValue(null)]
        public string name;

        [DefaultValue(null)]
        public string table;

        [DefaultValue("id")]
        public string column = "id";

        [DefaultValue(null)]
        public string tableField;
        
        [DefaultValue(true)]
        public bool jsonExtensionValues = true;

        [DefaultValue(null)]
        public string tablePackage;

        [DefaultValue(null)]
        public object defaultValue;

        [DefaultValue(null)]
        public string resourceType;

        [DefaultValue(null)]
        public string[] variables;

        /// <summary>
        /// list of (most) valid native indexes
        /// </summary>
        [DefaultValue(null)]
        public IndexField[] indexes = new IndexField[] { };

        /// <summary>
        /// Grows the indexes array by reference through Utils.AddToArray, so the field then holds a
        /// new array.
        /// </summary>
        public void AddIndex(IndexField f)
        {
            Utils.AddToArray(ref indexes, f);
        }

        /// <summary>
        /// Starts empty; hasLookups reads its Length, so it must not be set to null.
        /// </summary>
        [DefaultValue(null)]
        public LookupField[] lookups = new LookupField[] { };

        [DefaultValue(TimeSpanUnit.None)]
        public TimeSpanUnit timeSpanUnit = TimeSpanUnit.None;

        [DefaultValue(false)]
        public bool isDateTime = false;

        /// <summary>
        /// if this field is an emumerated type, should it be treated as a bitfield?
        /// </summary>
        [DefaultValue(0)]
        public bool isEnumBitfield = false;

        /// <summary>
        /// should we store extensions the old way (i.e. in an instane attribute) instead of a dictionary?
        /// </summary>
        [DefaultValue(false)]
        public bool legacyExtensions = false;

        /// <summary>
        /// Owning message, linked in memory only; schema, isTableForeign and field all read through
        /// it.
        /// </summary>
        [JsonIgnore]
        public MessageElement Parent;

        /// <summary>
        /// If this field is an array, should it be packed?
        /// </summary>
        [DefaultValue(false)]
        public bool packed;

        /// <summary>
        /// If this field is a referene to a table (or embed), this is the TableElement
        /// </summary>
        [JsonIgnore]
        public TypeElement tableType;

        /// <summary>
        /// Kept out of the JSON and not read anywhere in these types.
        /// </summary>
        [JsonIgnore]
        public bool oneOfType;

        [JsonIgnore]
        public bool IsOptional
        {
            get
            {
                // A field with an Optional contract and a defaultValue counts as not optional, so
                // it is not wrapped in Option and gets no "None" default.
                return contract == FieldContract.Optional && defaultValue == null;
            }
        }

        [JsonIgnore]
        public bool IsRepeated
        {
            get
            {
                return contract == FieldContract.Repeated;
            }
        }

        [JsonIgnore]
        public bool IsReference
        {
            get
            {
                return type == FieldType.Reference;
            }
        }

        /// <summary>
        /// True only for Embedded fields.
        /// </summary>
        [JsonIgnore]
        public bool hasScalaDescriptor
        {
            get
            {
                switch (type)
                {
                    case FieldType.Embedded:
                        return true;
                    default:
                        return false;
                }
            }
        }

        [JsonIgnore]
        public string scalaSerializerPrefix
        {
            get
            {
                switch (type)
                {
                    case FieldType.Embedded:
                    case FieldType.Enumeration:
                        // Enumeration also comes here and not to the wire-type default. Example:
                        // tablePackage "geo", table "City" gives "geo.City.City"; table must be
                        // non-null on this path.
                        return ((string.IsNullOrEmpty(tablePackage)) ? "" : tablePackage + ".") + table.ToString() + "." + table.ToString();
                    case FieldType.ExtensionDictionary:
                        return "StringKeyValuePair.StringKeyValuePair";
                    case FieldType.DateTime:
                        return "DATETIME";
                    case FieldType.Duration:
                        return "DURATION";
                    default:
                        return scalaWireFieldType;
                }
            }
        }

        [JsonIgnore]
        public string scalaName
        {
            get
            {
                // Steps run in order: a reference "owner" becomes "ownerId", a field named "type"
                // is backquoted because it is a Scala keyword, and a formula "expr" becomes
                // "exprRaw". A reference named "type" becomes "typeId" and is not quoted.
                string n = name;
                if (IsReference)
                    n = n + "Id";
                if (n == "type")
                    n = "`" + n + "`";
                if (isFormula)
                    n = n + "Raw"; // this is temporary - we're just getting something that works without the scala compiler hurting us
                return n;
            }
        }
        
        /// <summary>
        /// Searches the root message of the referenced type's schema for a field whose tableType
        /// has the same name and at least one index. Returns null when there is none, and needs
        /// tableType to be non-null.
        /// </summary>
        [JsonIgnore]
        public FieldElement referenceInRoot()
        {
            return tableType.schema.GetRootMessage().fields
                            .FirstOrDefault(element => (element.tableType != null && 
                                                        element.tableType.name == tableType.name) && 
                                                        element.indexes.Length > 0);
        }

        [JsonIgnore]
        public string scalaReferenceIndexProperty
        {
            get
            {
                // Both failure paths log to the console and return a placeholder name, so
                // generation goes on instead of throwing.
                FieldElement f = referenceInRoot();
                if (f == null)
                {
                    Console.Out.WriteLine("Missing root field, type " + tableType.name + " is not registered in root");
                    return "MissingFromRootDatabase" + tableType.name;
                }
                FieldElement Pkey = f.tableMessage.GetPrimaryKey();
                // Only a single-column index on exactly the root entry's primary key qualifies;
                // composite indexes are skipped.
                IndexField i = f.indexes.FirstOrDefault(indexField => indexField.fields.Length == 1 && indexField.fields[0] == Pkey.name);
                if (i == null)
                {
                    Console.Out.WriteLine("Missing index property" + tableType.name + " has no index with " + Pkey.name);
                    return "MissingFromRootDatabase" + tableType.name;
                }
                return i.name;
            }
        }

        [JsonIgnore]
        public string scalaReferenceRoot
        {
            get
            {
                // Adds tablePackage only when the referenced type lives in a different schema,
                // then the root message's name.
                return ((isTableForeign) ? tablePackage + "." : string.Empty) + tableType.schema.GetRootMessage().name;
            }
        }

        [JsonIgnore]
        public string scalaReferenceType
        {
            get
            {
                return qualifiedTable();
            }
        }

        [JsonIgnore]
        public string scalaReferenceKeyType
        {
            get
            {
                // Uses the primary key of the root entry's message, or of this field's own target
                // message when no root entry is found; either way that message must have a primary
                // key field.
                return (referenceInRoot() ?? this).tableMessage.GetPrimaryKey().scalaType;
            }
        }
        
        [JsonIgnore]
        public string scalaReferenceInstanceRoot
        {
            get
            {
                // Root message name with its first letter lowered, used as the instance name.
                return Utils.LowerInitial(tableType.schema.GetRootMessage().name);
            }
        }

        [JsonIgnore]
        public string scalaWireFieldType
        {
            get
            {
                // Maps to protobuf wire-type names. The default takes the enum name in upper case,
                // e.g. Sint64 gives "SINT64"; Reference returns the key's wire type, so an Int32
                // "id" key gives "INT32".
                switch (type)
                {
                    case FieldType.Boolean:
                        return "BOOL";
                    case FieldType.DateTime:
                        return "INT64";
                    case FieldType.Duration:
                        return "INT64";
                    case FieldType.Enumeration:
                        return "ENUM";
                    case FieldType.Reference:
                        return (referenceInRoot() ?? this).tableMessage.GetPrimaryKey().scalaWireFieldType;
                    case FieldType.Embedded:
                        return "MESSAGE";
                    case FieldType.Colour:
                    case FieldType.Formula:
                        return "STRING";
                    default:
                        return type.ToString().ToUpper();
                }
            }
        }

        private string qualifiedTable()
        {
             // Prefixes tablePackage when set, e.g. "geo" and "City" give "geo.City".
             return !string.IsNullOrEmpty(tablePackage) ? tablePackage + "." + tableType.name : tableType.name;
        }

        [JsonIgnore]
        public string scalaType
        {
            get
            {
                // Reference fields take the Scala type of the target table's primary key, e.g.
                // "Long" for an Int64 key; unmapped types give "UNKNOWN-" plus the enum name.
                switch (type)
                {
                    case FieldType.Embedded:
                    case FieldType.Enumeration:
                        return qualifiedTable();
                    case FieldType.ExtensionDictionary:
                        return "StringKeyStringValuePair";
                    case FieldType.Bytes:
                        return "ByteString";
                    case FieldType.String:
                    case FieldType.Colour:
                    case FieldType.Formula:
                        return "String";
                    case FieldType.Int32:
                    case FieldType.Sint32:
                    case FieldType.Uint32:
                        return "Int";
                    case FieldType.Int64:
                    case FieldType.Sint64:
                    case FieldType.Uint64:
                        return "Long";
                    case FieldType.Double:
                        return "Double";
                    case FieldType.Float:
                        return "Float";
                    case FieldType.Boolean:
                        return "Boolean";
                    case FieldType.Reference:
                        return scalaReferenceKeyType;
                    case FieldType.DateTime:
                        return "DateTime";
                    case FieldType.Duration:
                        return "Duration";
                    default:
                        return "UNKNOWN-" + type;
                }
            }
        }

        [JsonIgnore]
        public string scalaBuilderType
        {
            get
            {
                // The repeated check comes first, so a repeated field is always a ListBuffer; an
                // optional Int32 gives "Option[Int]".
                if (IsRepeated)
                    return "scala.collection.mutable.ListBuffer[" + scalaType + "]";
                else if (IsOptional)
                    return "Option[" + scalaType + "]";
                else
                    return scalaType;
            }
        }

        [JsonIgnore]
        public bool isPrimitive
        {
            get
            {
                // Includes Boolean, unlike isNumeric.
                switch (type)
                {
                    case FieldType.Double:
                    case FieldType.Float:
                    case FieldType.Int64:
                    case FieldType.Int32:
                    case FieldType.Sint64:
                    case FieldType.Sint32:
                    case FieldType.Uint64:
                    case FieldType.Uint32:
                    case FieldType.Boolean:
                        return true;
                }
                return false;
            }
        }

        [JsonIgnore]
        public bool isNumeric
        {
            get
            {
                switch (type)
                {
                    case FieldType.Double:
                    case FieldType.Float:
                    case FieldType.Int64:
                    case FieldType.Int32:
                    case FieldType.Sint64:
                    case FieldType.Sint32:
                    case FieldType.Uint64:
                    case FieldType.Uint32:
                        return true;
                }
                return false;
            }
        }

        [JsonIgnore]
        public bool isFormula
        {
            get
            {
                switch (type)
                {
                    case FieldType.Formula:
                        return true;
                }
                return false;
            }
        }

        [JsonIgnore]
        public bool hasLookups
        {
            get
            {
                return lookups.Length > 0;
            }
        }

        [JsonIgnore]
        public string scalaTypeDefaultValue
        {
            get
            {
                // Collections and options short-circuit before the type switch; a required
                // Reference takes its key's default, e.g. "0" for an integer key.
                if (IsRepeated)
                    return "Nil";
                else if (IsOptional)
                    return "None";

                switch (type)
                {
                    case FieldType.Double:
                    case FieldType.Float:
                    case FieldType.Int64:
                    case FieldType.Int32:
                    case FieldType.Sint64:
                    case FieldType.Sint32:
                    case FieldType.Uint64:
                    case FieldType.Uint32:
                        return "0";
                    case FieldType.Boolean:
                        return "false";
                    case FieldType.Reference:
                        return (referenceInRoot() ?? this).tableMessage.GetPrimaryKey().scalaTypeDefaultValue; 
                    default:
                        return "null";
                }
            }
        }

        [JsonIgnore]
        public bool hasScalaDefaultValue
        {
            // True whenever scalaDefaultValue gives more than the type's default text for a
            // required field.
            get { return defaultValue != null || IsOptional || IsRepeated; }
        }

        [JsonIgnore]
        public object scalaDefaultValue {
            get {
                // Repeated fields take "Nil" and ignore defaultValue.
                if (IsRepeated)
                    return scalaTypeDefaultValue;

                // Wraps defaultValue by type: Duration 500 gives "new Duration(500)", String "abc"
                // gives "\"abc\"", Float 1.5 gives "1.5f".
                object value = defaultValue;
                if (type == FieldType.Duration)
                    value = "new Duration(" + value + ")";
                if (type == FieldType.DateTime)
                    value = "new DateTime(" + value + ")";
                if (type == FieldType.String || type == FieldType.Formula)
                    value = "\"" + value + "\"";
                if (type == FieldType.Float)
                    value = value + "f";
                if (type == FieldType.Enumeration)
                    value = table + "." + value;

                if (IsOptional && defaultValue != null)
                    return "Some(" + value + ")";
                // Enumeration defaults are qualified with scalaType, e.g. tablePackage "geo",
                // table "Color", default "Red" gives "geo.Color.Red"; the table-prefixed value
                // built above is not used on this path.
                if (defaultValue != null && type == FieldType.Enumeration)
                    return scalaType + "." + defaultValue;
                // No default given: the type's default text is used, e.g. "None" for an optional
                // field.
                if (defaultValue == null)
                    return scalaTypeDefaultValue;
                return value;
            }
        }

        [JsonIgnore]
        public object scalaBuilderValue
        {
            // Unlike scalaTypeDefaultValue, a repeated field gets a new empty mutable ListBuffer
            // instead of "Nil".
            get
            {
                if (IsRepeated)
                    return "scala.collection.mutable.ListBuffer.empty[" + scalaType + "]";

                if (IsOptional)
                    return "None";

                return scalaTypeDefaultValue;
            }
        }

        [JsonIgnore]
        public bool isTableForeign
        {
            get
            {
                // True when there is no referenced type or it belongs to another schema; with
                // tableType set, Parent must be linked.
                return tableType == null || tableType.schema != Parent.schema;
            }
        }

        [JsonIgnore]
        public MessageElement tableMessage
        {
            get
            {
                // The as cast gives null when the target is an enum or unresolved.
                return tableType as MessageElement;
            }
        }
        [JsonIgnore]
        public EnumElement tableEnum
        {
            get
            {
                // Null when the target is a message or unresolved.
                return tableType as EnumElement;
            }
        }

        [JsonIgnore]
        public SuperSchema schema
        {
            get
            {
                // Parent must be linked, or this read throws.
                return Parent.schema;
            }
        }


        /// <summary>
        /// Cached reflection lookup; a null result is not cached, so the lookup is tried again on
        /// the next read.
        /// </summary>
        System.Reflection.FieldInfo _field;

        [JsonIgnore]
        public System.Reflection.FieldInfo field
        {
            get
            {
                // Runs only after the parent message's C# type has resolved. Example: a DateTime
                // field "created" first tries "createdMsecs", then "created" if that is missing.
                // GetField with only a name finds public fields only.
                if (_field == null && Parent != null && Parent.type != null)
                {
                    Type cstype = Parent.type;
                    if (type == FieldType.Reference) 
                        _field = cstype.GetField(name + REFERENCE_SUFFIX);

                    if (type == FieldType.DateTime || type == FieldType.Duration)
                        _field = cstype.GetField(name + MSECS_SUFFUX);

                    if (_field == null)
                        _field = cstype.GetField(name);
                }
                return _field;
            }
            set
            {
                _field = value;
            }
        }

        [JsonIgnore]
        public Type csUnderlyingType()
        {
            // Unwraps an array first, then Nullable<T> or the first generic argument: int[] gives
            // int, bool? gives bool, List<string> gives string. The field must have been found.
            Type result = field.FieldType;
            if (result.IsArray)
                result = result.GetElementType();
            if (result.IsGenericType)
            {
                if (result.GetGenericTypeDefinition() == typeof(Nullable<>)) // Nullable<bool>, for example
                    result = Nullable.GetUnderlyingType(result);
                else // e.g. a List<sometype>
                    result = result.GetGenericArguments()[0];
            }
            return result;
        }

        [JsonIgnore]
        public object csConvert(object value)
        {
            // Converts through the TypeCode of the underlying type, e.g. the string "5" becomes
            // int 5 for an int[] field; an enum type reports its integer type code.
            return Convert.ChangeType(value, System.Type.GetTypeCode(csUnderlyingType()));
        }

        [JsonIgnore]
        public object csSetValue(object instance, object value)
        {
            // Converts only when the value cannot be assigned as it is, passes null through
            // unchanged, and returns the value actually stored.
            object realValue = value;
            if (value != null && !field.FieldType.IsAssignableFrom(value.GetType()))
                realValue = Convert.ChangeType(value, System.Type.GetTypeCode(csUnderlyingType()));
            field.SetValue(instance, realValue);
            return realValue;
        }

        public override String ToString()
        {
            return name;
        }

    }

    public class MessageElement : TypeElement
    {
        /// <summary>
        /// Cache of the merged field list, filled by GetAllFields when no value is passed; later
        /// changes to fields or oneOf do not clear it.
        /// </summary>
        private FieldElement[] allFields;

        public FieldElement[] fields = new FieldElement[] { };

        [DefaultValue(null)]
        public FieldElement[] database;

        [DefaultValue(null)]
        public FieldElement[] oneOf;

        [DefaultValue(null)]
        public string baseField;

        [DefaultValue(null)]
        public string baseClass;

        [DefaultValue(null)]
        public string baseClassPackage;

        [DefaultValue(0)]
        public int baseClassTag;

        [DefaultValue(false)]
        public bool allowReferences;

        [DefaultValue(false)]
        public bool storeAsYaml;

        [DefaultValue("id")]
        public string primaryKey = "id";


        [JsonIgnore]
        public override string protobufName
        {
            get
            {
                // Example: "Player" gives "PlayerTO".
                return name + "TO";
            }
        }

        [JsonIgnore]
        public string scalaInstanceName
        {
            get
            {
                return Utils.LowerInitial(name);
            }
        }

        public override void Sort()
        {
        }

        /// <summary>
        /// Get a list of database fields - i.e. ones with the right protobuf modifier to indiate a database field in our schema
        /// </summary>
        public FieldElement[] GetDatabaseFields()
        {
            // Repeated embedded fields mark tables in this schema's convention.
            return Array.FindAll(fields, f => f.contract == FieldContract.Repeated && f.type == FieldType.Embedded);
        }
        public FieldElement GetDatabaseField(string tableName, string fieldName)
        {
            // Returns the first matching table field; an empty or null fieldName matches any field
            // name.
            return Array.Find(fields, f => f.contract == FieldContract.Repeated && f.type == FieldType.Embedded && f.table == tableName && (string.IsNullOrEmpty(fieldName) || f.name == fieldName));
        }

        public FieldElement GetPrimaryKey()
        {
            // Finds the field whose name equals primaryKey ("id" unless set), or returns null.
            return Array.Find(fields, f => f.name == primaryKey);
        }

        public FieldElement[] GetAllFields(object value = null)
        {
            // oneOf mode: with no value it returns this message's fields plus every variant's
            // fields. With a value it adds only the variant whose field name equals the value's
            // runtime class name; if none matches it falls through and returns fields unchanged.
            if (oneOf != null && oneOf.Length > 0)
            {
                if (value == null) 
                {
                    // also include all of the fields for onnof
                    if (allFields != null) return allFields;
                    List<FieldElement> oneofFields = new List<FieldElement>(fields);
                    foreach (FieldElement f in oneOf)
                    {
                        oneofFields.AddRange(f.tableMessage.fields);
                    }
                    allFields = oneofFields.ToArray();
                    return allFields;
                } else {
                    FieldElement oneof = Array.Find(oneOf, f => f.name == value.GetType().Name);
                    if (oneof != null) {
                        FieldElement[] oneofFields = oneof.tableMessage.fields;
                        // Builds a new array each time, with the common fields first and then that
                        // variant's fields.
                        FieldElement[] result = new FieldElement[fields.Length + oneofFields.Length];
                        Array.Copy(fields, result, fields.Length);
                        Array.Copy(oneofFields, 0, result, fields.Length, oneofFields.Length);
                        return result;
                    }
                }
            }
            else if (!string.IsNullOrEmpty(baseField))
            {
                // baseField mode replaces the named field with the fields of the message it points
                // to, placed first. Example: fields [a, base, c] and base fields [x, y] give
                // length 3 + 2 - 1 = 4 and the result [x, y, a, c].
                int index = Array.FindIndex(fields, item => item.name == baseField);

                // The base message is looked up by the field's table within this message's own
                // package name.
                MessageElement baseMessage = schema.GetMessage(fields[index].table, package.name);
                FieldElement[] baseFields = baseMessage.fields;

                FieldElement[] result = new FieldElement[fields.Length + baseFields.Length - 1];
                Array.Copy(baseFields, result, baseFields.Length);
                if (index > 0)
                    Array.Copy(fields, 0, result, baseFields.Length, index);
                // Skips the base field itself; the remaining fields go at baseFields.Length +
                // index - 1, e.g. c lands at 2 + 2 - 1 = 3.
                index++;
                if (index < fields.Length)
                    Array.Copy(fields, index, result, baseFields.Length + index - 1, fields.Length - index);
                return result;
            }
            return fields;
        }
    }

    public class IndexField : SchemaElement
    {
        /// <summary>
        /// Index name; scalaReferenceIndexProperty returns it for a single-column primary-key
        /// index.
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Column names, matched against field names.
        /// </summary>
        public string[] fields { get; set; }
    }

    public class LookupField : SchemaElement
    {
        /// <summary>
        /// Lookup name; FieldElement.hasLookups reports whether a field has any.
        /// </summary>
        public string name { get; set; }
        public string field { get; set; }
    }
}
