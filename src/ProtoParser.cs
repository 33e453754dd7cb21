/*
 * Turns proto text into TopLevelElement objects: package elements, plus one element for each
 * message and each enum. A static entry point creates a fresh parser, and ParseTxt loops
 * ReadNextRoot while the shared index field moves past each matched construct. Message bodies are
 * read field by field; nested enums become separate top-level enums tagged with the parent message
 * name. Only fields labelled repeated, required or optional are accepted, and any unrecognised
 * text throws through Err.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace valvivex {
  public class ProtoParser {
    private string srcText;
    /// <summary>
    /// Read position in srcText; each parse step moves it past exactly the text it matched.
    /// </summary>
    private int index;
    private List<TopLevelElement> result;
    /// <summary>
    /// First package name seen; a different later one throws.
    /// </summary>
    private string packageName;

    private List<FieldElement> fieldsToResolve = new List<FieldElement>();

    public ProtoParser() {
    }

    public static List<TopLevelElement> Parse(string text) {
      ProtoParser p = new ProtoParser();
      return p.ParseTxt(Utils.StripComments(text));
    }

    public static List<TopLevelElement> ParseCommentStripped(string text) {
      ProtoParser p = new ProtoParser();
      return p.ParseTxt(text);
    }

    private List<TopLevelElement> ParseTxt(string srcText) {
      this.srcText = srcText;
      this.index = 0;
      this.result = new List<TopLevelElement>();
      while (ReadNextRoot()) { }

      ResolveReferences();
      return result;
    }

    /// <summary>
    /// Dispatches on the keyword at index. Option and import statements are consumed without
    /// effect, so imports are not followed.
    /// </summary>
    private bool ReadNextRoot() {
      SkipWhiteSpace();
      if (srcText.Length == index) {
        return false;
      }
      string remaining = srcText.Substring(index);
      if (remaining.StartsWith("package ")) {
        ParsePackageName(remaining);
      } else if (remaining.StartsWith("option ")) {
        SkipLine(remaining);
      } else if (remaining.StartsWith("import ")) {
        SkipLine(remaining);
      } else if (remaining.StartsWith("message ")) {
        ParseMessageGroup(remaining);
      } else if (remaining.StartsWith("enum ")) {
        ParseEnumGroup(remaining);
      } else {
        Err("Unhandled type: " + remaining);
      }
      return true;
    }

    void SkipWhiteSpace() {
      while (srcText.Length > index && Char.IsWhiteSpace(srcText[index])) {
        index++;
      }
    }

    private void ParsePackageName(string text) {
      // The name group is optional, so "package ;" matches with an empty name.
      Match m = Regex.Match(text, @"package ([\w.]+)?;");
      if (m == null || !m.Success) {
        Err("Bad message");
      }
      string newPackageName = m.Groups[1].ToString();
      if (packageName != null && packageName != newPackageName) {
        Err("Does not support multiple packages yet " + packageName + " vs " + newPackageName);
      }
      packageName = newPackageName;

      // SourceProtoText holds the whole source text, not just the package line.
      result.Add(new TopLevelElement {
        package = new PackageElement() {
          name = newPackageName,
          SourceProtoText = srcText
        }
      });
      index += m.Value.Length;
    }

    /// <summary>
    /// Consumes text up to and including the first semicolon.
    /// </summary>
    void SkipLine(string text) {
      Match m = Regex.Match(text, @".*?;");
      if (!m.Value.StartsWith("option ") && !m.Value.StartsWith("import "))
        Console.WriteLine("Skip proto line: " + m.Value);
      index += m.Value.Length;
    }

    /// <summary>
    /// Reads "enum Name {" and then NAME = number; entries until "}". The first value becomes
    /// defaultValue, so an empty enum body throws on values[0].
    /// </summary>
    private void ParseEnumGroup(string text, string parentClassName = null) {
      Match m = Regex.Match(text, "enum (\\w+)?\\s*{", RegexOptions.Singleline);
      if (m == null || !m.Success) {
        Err("Bad enum");
      }
      index += m.Value.Length;
      List<EnumValueElement> results = new List<EnumValueElement>();
      while (true) {
        SkipWhiteSpace();
        if (srcText.Length == index) {
          break;
        }
        string remaining = srcText.Substring(index);
        // Anchored at the current position; negative numbers or bracketed options do not match and
        // reach Err.
        Match field = Regex.Match(remaining, @"^(\w[\w\d]*)\s*=\s*(\d+)\s*;", RegexOptions.Singleline);
        if (field != null && field.Success) {
          results.Add(new EnumValueElement {
            name = field.Groups[1].ToString(),
            tag = Int32.Parse(field.Groups[2].ToString())
          });
          index += field.Value.Length;
        } else if (remaining.StartsWith("}")) {
          index++;
          break;
        } else {
          Err("Unhandled enum: " + remaining);
        }
      }
      var values = results.ToArray();
      result.Add(new TopLevelElement {
        enumeration = new EnumElement {
          name = m.Groups[1].ToString(),
          values = values,
          defaultValue = values[0].name,
          parentClassName = parentClassName
        }
      });
    }

    /// <summary>
    /// Reads fields until the closing brace. Nested enums are added to result before this message's
    /// element.
    /// </summary>
    private void ParseMessageGroup(string text) {
      Match m = Regex.Match(text, "message (\\w+)?\\s*{", RegexOptions.Singleline);
      if (m == null || !m.Success) {
        Err("Bad message");
      }
      string name = m.Groups[1].ToString();
      index += m.Value.Length;
      List<FieldElement> results = new List<FieldElement>();
      while (ReadNextField(results, name)) { }
      result.Add(new TopLevelElement {
        message = new MessageElement {
          name = name,
          fields = results.ToArray()
        }
      });
    }

    private bool ReadNextField(List<FieldElement> fields, string name) {
      SkipWhiteSpace();
      if (srcText.Length == index) {
        return false;
      }
      string remaining = srcText.Substring(index);
      if (remaining.StartsWith("enum ")) {
        ParseEnumGroup(remaining, name);
      } else if (remaining.StartsWith("repeated ") || remaining.StartsWith("required ") || remaining.StartsWith("optional ")) {
        fields.Add(ReadField(remaining));
      } else if (remaining.StartsWith("}")) {
        index++;
        return false;
      } else {
        Err("Unhandled message member: " + remaining);
      }
      return true;
    }

    private FieldElement ReadField(string text) {
      // Groups: 1 label, 2 type (may be dotted), 3 name, 4 tag, 6 text inside optional brackets.
      // Example: optional string title = 2 [default = "x"]; gives type String, tag 2, default x.
      Match m = Regex.Match(text, @"(repeated|required|optional)\s+(\w+[\w\d.]*)\s+(\w+[\w\d]*)\s*\=\s*([\d]+)\s*(\[(.*?)\])?\s*;");
      if (m == null || !m.Success) {
        Err("Failed to parse field " + text);
      }
      index += m.Value.Length;
      string t = m.Groups[2].ToString();
      FieldType fieldType = GetFieldType(t);
      string defVal = null;
      if (m.Groups.Count >= 6) {
        string options = m.Groups[6].ToString();
        if (options.Length > 0) {
          Match defValM = Regex.Match(options, @"default\s*=\s*(.*?)(;|,|$)");
          if (defValM != null && defValM.Success) {
            defVal = defValM.Groups[1].ToString();
            if (fieldType == FieldType.String && defVal.Length >= 2) {
              // String defaults lose their first and last characters, which are the surrounding
              // quotes.
              defVal = defVal.Substring(1, defVal.Length - 2);
            }
          }
        }
      }

      string tablePackage = null;
      // A dotted embedded type splits at its last dot: a.b.Item gives tablePackage a.b and table
      // Item.
      if (fieldType == FieldType.Embedded && t.IndexOf(".") > 0) {
        Match compoundType = Regex.Match(t, @"^(.+?)\.(\w+[\w\d]*)$");
        if (compoundType != null && compoundType.Success) {
          t = compoundType.Groups[2].ToString();
          tablePackage = compoundType.Groups[1].ToString();
        }
      }

      string contract = m.Groups[1].ToString();
      bool repeated = contract == "repeated";
      bool required = contract == "required";
      FieldElement field = new FieldElement {
        name = m.Groups[3].ToString(),
        type = fieldType,
        tag = Int32.Parse(m.Groups[4].ToString()),
        table = fieldType != FieldType.Embedded ? null : t,
        tablePackage = tablePackage,
        defaultValue = defVal,
        contract = (repeated ? FieldContract.Repeated : (required ? FieldContract.Required : FieldContract.Optional))
      };

      if (fieldType == FieldType.Embedded) {
        fieldsToResolve.Add(field);
      }
      return field;
    }

    /// <summary>
    /// Maps proto scalar names to FieldType; fixed-width types throw, and any other name is taken
    /// as an embedded message or enum type.
    /// </summary>
    private FieldType GetFieldType(string str) {
      switch (str)
      {
        case ("double")  : return FieldType.Double;
        case ("float")   : return FieldType.Float;
        case ("int32")   : return FieldType.Int32;
        case ("sint32")  : return FieldType.Sint32;
        case ("int64")   : return FieldType.Int64;
        case ("sint64")  : return FieldType.Sint64;
        case ("uint32")  : return FieldType.Uint32;
        case ("uint64")  : return FieldType.Uint64;
        case ("bool")    : return FieldType.Boolean;
        case ("string")  : return FieldType.String;
        case ("bytes")   : return FieldType.Bytes;
        case ("fixed32") :
        case ("fixed64") :
        case ("sfixed32"):
        case ("sfixed64"): throw new Exception("Not supported field type " + str);
      }
      return FieldType.Embedded;
    }

    private void ResolveReferences() {
    }

    /// <summary>
    /// Cuts the message to 128 characters, since many callers pass in the whole remaining source.
    /// </summary>
    private void Err(string msg) {
      throw new Exception(msg.Length <= 128 ? msg : msg.Substring(0, 128));
    }

  }
}
