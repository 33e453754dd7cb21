/*
 * Collects schema definitions from JSON or proto sources into SuperSchema objects keyed by
 * package, builds them in two passes, and can write per-directory cache files. Load sets
 * ForceFullLoad from file timestamps, calls Parse for each path, then LoadContent. Parse reads
 * either a directory's own files or its cached JSON and passes them to ParseFiles. ParseFiles
 * groups the elements under one package and calls Parse again for each listed dependency, sharing
 * the schemasParsed, cachesLoaded and schemasToCache lists across that recursion. Errors gather in
 * Problems, and ResolveTypes later binds registered type elements to CLR types and fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using JsonFx.Json;

namespace valvivex {
  public class HyperSchema {
    public string name;
    /// <summary>
    /// Error messages gathered while parsing and building; Load turns a non-empty list into one
    /// exception whose text joins them with newlines.
    /// </summary>
    public readonly List<string> Problems = new List<string>();
    /// <summary>
    /// Keyed by package name; ParseFiles merges every source that declares, or is attached to, the
    /// same package into one entry.
    /// </summary>
    private readonly Dictionary<string, SuperSchema> schemasByPackage = new Dictionary<string, SuperSchema>();
    /// <summary>
    /// Keyed by package-qualified type name (nested enums also carry their parent class name);
    /// filled by AddType and read by ResolveTypes and GetType.
    /// </summary>
    private readonly Dictionary<string, TypeElement> types = new Dictionary<string, TypeElement>();

    /// <summary>
    /// Cache names of directories that were parsed from their own files, which SaveCaches may write
    /// out.
    /// </summary>
    private List<string> schemasToCache = new List<string>();
    /// <summary>
    /// Cache names whose cached JSON was read; SaveCaches does not rewrite these, and Parse skips a
    /// later directory with the same name.
    /// </summary>
    private List<string> cachesLoaded = new List<string>();
    /// <summary>
    /// Full paths already handed to Parse, so repeated or cyclic dependency paths are read only
    /// once.
    /// </summary>
    private List<string> schemasParsed = new List<string>();

    public HyperSchema(string name = null) {
      this.name = name;
    }

    /// <summary>
    /// Unlike the list overload, exceptions from parsing propagate directly here rather than being
    /// gathered into Problems first.
    /// </summary>
    public static HyperSchema Load(string schemaPath, string cacheDir = null, bool forceFullLoad = false, string name = null) {
      HyperSchema schema = new HyperSchema(name);
      schema.CacheDir = cacheDir;
      // A full reload also happens when a directory's cache file is missing; with no CacheDir the
      // cache path is null, File.Exists is false, and any directory path forces a full load.
      schema.ForceFullLoad = forceFullLoad || (!forceFullLoad && schema.ShouldFullReload(new List<string>() { schemaPath }));

      schema.Parse(schemaPath);
      schema.LoadContent();
      if (schema.Problems.Count > 0) {
        throw new Exception("Error loading schemas: " + string.Join("\n", schema.Problems.ToArray()));
      }
      return schema;
    }

    public static HyperSchema Load(IEnumerable<string> schemaPaths, string cacheDir = null, bool forceFullLoad = false, string name = null) {
      HyperSchema schema = new HyperSchema(name);
      schema.CacheDir = cacheDir;
      schema.ForceFullLoad = forceFullLoad || schema.ShouldFullReload(schemaPaths);
      
      // Any exception, including those rewrapped by ParseFiles, is recorded as a problem so the
      // single throw below reports it along with earlier problems.
      try {
        foreach (string schemaPath in schemaPaths) {
          schema.Parse(schemaPath);
        }
        schema.LoadContent();
      }
      catch (Exception e) {
        schema.Problems.Add("EXCEPTION: " + e.Message + "\n" + e.StackTrace);
      }
      if (schema.Problems.Count > 0) {
        throw new Exception("Error loading schemas: " + string.Join("\n", schema.Problems.ToArray()));
      }
      return schema;
    }

    public string CacheDir { get; private set; }
    public bool ForceFullLoad { get; private set; }

    /// <summary>
    /// Returns a new list, so adding to or removing from it leaves schemasByPackage unchanged.
    /// </summary>
    public List<SuperSchema> GetAllSchemas() {
      return new List<SuperSchema>(schemasByPackage.Values);
    }

    public SuperSchema GetSchemaByPackage(string packageName) {
      return !schemasByPackage.ContainsKey(packageName) ? null : schemasByPackage[packageName];
    }

    /// <summary>
    /// Returns true as soon as one directory lacks a cache file or has a .json file written later
    /// than its cache; paths that are not directories are not checked. Example: newest schema file
    /// at 500 ticks and cache at 400 ticks gives true.
    /// </summary>
    bool ShouldFullReload(IEnumerable<string> schemaPaths) {
      foreach (string schemaPath in schemaPaths) {
        long cacheLatestLastWrite = 0;
        long schemaLatestLastWrite = 0;
        if (Directory.Exists(schemaPath)) {
          string[] schemaFiles = Directory.GetFiles(schemaPath, "*.json");
          foreach (var schemaFile in schemaFiles) {
            long fileLastWrite = new FileInfo(schemaFile).LastWriteTime.Ticks;
            if (fileLastWrite > schemaLatestLastWrite) {
              schemaLatestLastWrite = fileLastWrite;
            }
          }
          // The cache is named after the directory's last path segment, e.g. schemas/game maps to
          // CacheDir/game.json.
          string cacheName = Path.GetFileNameWithoutExtension(schemaPath);
          string cacheFile = GetCachedPath(cacheName);
          if (File.Exists(cacheFile)) {
            cacheLatestLastWrite = Math.Max(cacheLatestLastWrite, new FileInfo(cacheFile).LastWriteTime.Ticks);
            if (schemaLatestLastWrite > cacheLatestLastWrite) {
              return true;
            }
          }
          else {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Sends a .proto file straight to ParseFiles, a directory either file by file or through its
    /// cache, and any other existing file as is; any other path throws.
    /// </summary>
    void Parse(string schemaPath) {
      // Removing the trailing slash lets Path.GetFileNameWithoutExtension return the directory
      // name instead of an empty string, and makes the same directory match in schemasParsed.
      if (schemaPath.EndsWith("/")) {
        schemaPath = schemaPath.Substring(0, schemaPath.Length - 1);
      }
      schemaPath = Path.GetFullPath(schemaPath);
      // Dependency recursion can reach the same path again; this check stops both repeats and
      // cycles.
      if (schemasParsed.Contains(schemaPath)) {
        return;
      }
      schemasParsed.Add(schemaPath);
      if (schemaPath.EndsWith(".proto")) {
        Console.WriteLine("Parse proto as SuperSchema: " + schemaPath);
        ParseFiles(new List<string>() { schemaPath }, schemaPath);
      }
      else if (Directory.Exists(schemaPath)) {
        // Only .json and .proto files with a non-empty base name are taken, which leaves out a
        // file named just .json.
        var files = Directory.GetFiles(schemaPath).Where((f) => (f.EndsWith(".json") || f.EndsWith(".proto")) && Path.GetFileNameWithoutExtension(f).Length > 0).ToList();
        string cacheName = Path.GetFileNameWithoutExtension(schemaPath);
        // Two directories with the same last segment share one cache name, so the second is
        // skipped once that cache has been read.
        if (cachesLoaded.Contains(cacheName)) {
          Console.WriteLine("Cached version of " + cacheName + " already loaded, skipping.");
          return;
        }
        string cached = GetCachedPath(cacheName);
        // Without a cache file, or with no CacheDir at all, the directory's own files are parsed.
        bool fullLoad = this.ForceFullLoad || !File.Exists(cached);
        if (fullLoad) {
          Console.WriteLine("Parse SuperSchema files: " + files.Count + " in " + schemaPath);
          ParseFiles(files, schemaPath);
          if (!schemasToCache.Contains(schemaPath)) {
            schemasToCache.Add(cacheName);
          }
        }
        else {
          Console.WriteLine("Parse cached SuperSchema: " + cached);
          // The cached file is parsed with the directory as schemaPath, so the schema keeps the
          // directory's name and data dir.
          ParseFiles(new List<string>() { cached }, schemaPath);
          cachesLoaded.Add(cacheName);
        }
      }
      else if (File.Exists(schemaPath)) {
        Console.WriteLine("Parse SuperSchema: " + schemaPath);
        ParseFiles(new List<string>() { schemaPath }, schemaPath);
      }
      else {
        throw new Exception(schemaPath + " should be a directory name");
      }
    }

    /// <summary>
    /// Returns null when CacheDir is unset; callers treat that as no cache through File.Exists and
    /// the null check in SaveCaches.
    /// </summary>
    private string GetCachedPath(string schemaName) {
      return string.IsNullOrEmpty(CacheDir) ? null : Path.Combine(CacheDir, schemaName + ".json");
    }

    /// <summary>
    /// Reads each file, then merges all elements into the SuperSchema for their package, then
    /// parses every listed dependency relative to schemaPath. An empty file list throws.
    /// </summary>
    void ParseFiles(List<string> files, string schemaPath) {
      if (files.Count == 0) {
        throw new Exception("No files to parse. empty directory? for:" + schemaPath);
      }
      List<TopLevelElement> elements = new List<TopLevelElement>();
      foreach (string file in files) {
        try {
          List<TopLevelElement> content = new List<TopLevelElement>();
          string contentStr = File.ReadAllText(file).Trim();
          var reader = new JsonReader(contentStr);
          // The first character after trimming picks the format: [ for a JSON array, { for a
          // single object; proto text is recognised only after comments are stripped.
          if (contentStr.StartsWith("[")) {
            content.AddRange(reader.Deserialize<TopLevelElement[]>());
          }
          else if (contentStr.StartsWith("{")) {
            content.Add(reader.Deserialize<TopLevelElement>());
          }
          else {
            contentStr = Utils.StripComments(contentStr);
            if (contentStr.StartsWith("package")) {
              content.AddRange(ProtoParser.ParseCommentStripped(contentStr));
            }
            else {
              throw new Exception("Not JSON or proto: " + contentStr);
            }
          }
          // Every message must carry a name; the check sits here so the error can name the source
          // file.
          foreach (var tle in content) {
            if (tle.message != null) {
              if (string.IsNullOrEmpty(tle.message.name))
                throw new Exception("Loaded from '" + file + "' but it doesn't have a name!");
            }
          }
          elements.AddRange(content);
        } catch (Exception e) {
          // Rewrapping adds the file name; the list overload of Load then records the message in
          // Problems.
          throw new Exception("Error reading " + file + " : " + e.Message + "\n" + e.StackTrace);
        }
      }
      TopLevelElement match = null;
      PackageElement package = null;
      List<TopLevelElement> packages = new List<TopLevelElement>();
      List<string> dependencies = new List<string>();
      int definitions = 0;
      // One pass collects package elements, gathers dependency paths and counts message or enum
      // definitions.
      foreach (TopLevelElement element in elements) {
        if (element.package != null) packages.Add(element);
        if (element.dependencies != null && element.dependencies.Length > 0) dependencies.AddRange(element.dependencies);
        if (element.message != null || element.enumeration != null) definitions++;
      }
      // A source with no package element of its own is attached to an already loaded schema whose
      // Name equals the path's base name.
      if (packages.Count == 0) {
        string dirName = Path.GetFileNameWithoutExtension(schemaPath);
        SuperSchema sameNameSchema = this.GetAllSchemas().Find(s => s.Name == dirName);
        if (sameNameSchema != null) {
          Console.WriteLine("No package definitions found for " + schemaPath +
            " but we have a schema with the same dir name, so we assume it is part of that schema: " + dirName);
          package = sameNameSchema.Package;
        }
      }
      if (package == null) {
        // Definitions without any package are an error. A source with neither, e.g. only
        // dependencies, falls through with package null and only its dependencies are parsed.
        if (packages.Count == 0 && definitions > 0) {
          Problems.Add("No package definitions found for " + schemaPath);
          return;
        } else if (packages.Count > 1) {
          Problems.Add("Too many package definitions found for " + schemaPath);
          return;
        } else if (packages.Count == 1) {
          match = packages[0];
          package = match.package;
        }
      }
      if (package != null) {
        string schemaName = Path.GetFileNameWithoutExtension(schemaPath);
        SuperSchema schemaMatch;
        // A later source for a known package must come from a path with the same base name. Its
        // own package element is dropped so the schema keeps only one.
        if (schemasByPackage.TryGetValue(package.name, out schemaMatch)) {
          if (schemaMatch.Name != schemaName) {
            Problems.Add("Schema name does not match between multiple package groups for " + schemaMatch.PackageName + " -> " + schemaName +
              " vs " + schemaMatch.Name);
          }
          if (match != null) {
            elements.Remove(match);
          }
        } else {

          // The first source for a package creates the schema. Its data dir is package.dataDir, or
          // else ../data/<schemaName>, beside the schema path; e.g. /x/schemas/game gives
          // /x/schemas/../data/game.
          schemaMatch = new SuperSchema(this, package, schemaPath);

          if (string.IsNullOrEmpty(package.dataDir)) {
            schemaMatch.DefaultDataDir = Path.Combine(Path.GetDirectoryName(schemaPath), "../data/" + schemaName);
          } else {
            schemaMatch.DefaultDataDir = Path.Combine(Path.GetDirectoryName(schemaPath), package.dataDir);
          }

          schemasByPackage.Add(package.name, schemaMatch);
        }
        // All elements are appended here, including the package element for a new schema; this
        // list is what SaveCaches writes.
        schemaMatch.elements.AddRange(elements);
      }

      // For a directory path, dependencies resolve relative to that directory; for a file path,
      // relative to the directory that holds the file.
      string currentDir = !File.Exists(schemaPath) ? new DirectoryInfo(schemaPath).FullName : new FileInfo(schemaPath).DirectoryName;
      foreach (string dep in dependencies) {
        string fullDepPath = Path.GetFullPath(Path.Combine(currentDir, dep));
        Console.WriteLine("Dependency: " + dep + " -> " + fullDepPath);
        // The recursive call shares schemasParsed and the cache lists with this one.
        Parse(fullDepPath);
      }
    }

    /// <summary>
    /// Every schema's local build must finish before any external build starts. Caches are saved
    /// only after a full load and only when a cache directory is set.
    /// </summary>
    void LoadContent() {
      var schemas = GetAllSchemas();
      schemas.ForEach(s => s.BuildLocal(Problems)); // Get schemas in state where sub type definitions exist
      schemas.ForEach(s => s.BuildExternal(Problems)); // Build references, needs all super schemas to already be built
      if (ForceFullLoad && !string.IsNullOrEmpty(CacheDir)) {
        SaveCaches();
      }
    }

    /// <summary>
    /// Writes each fully parsed schema's combined elements to CacheDir/&lt;name&gt;.json, creating
    /// the directory if needed; schemas that came from a cache are not rewritten.
    /// </summary>
    void SaveCaches() {
      List<SuperSchema> schemas = GetAllSchemas();
      foreach (string cachename in schemasToCache) {
        SuperSchema schema = schemas.Find(s => s.Name == cachename);
        if (schema != null && !cachesLoaded.Contains(cachename)) {
          string schemaFilePath = GetCachedPath(schema.Name);
          if (!string.IsNullOrEmpty(schemaFilePath)) {
            if (!Directory.Exists(CacheDir)) {
              Directory.CreateDirectory(CacheDir);
            }
            SaveCombined(schemaFilePath, schema.elements);
          }
        }
      }
    }

    /// <summary>
    /// Overwrites the file as UTF-8 without a byte order mark, and PrintDefaults false leaves
    /// default-valued members out.
    /// </summary>
    private void SaveCombined(string schemaFilePath, List<TopLevelElement> elements) {
      using (var schemaFileWriter = new StreamWriter(schemaFilePath, false, new UTF8Encoding(false))) {
        using (var schemaWriter = new JsonWriter(schemaFileWriter, new JsonWriterSettings { PrintDefaults = false })) {
          schemaWriter.Write(elements);
        }
      }
    }

    /// <summary>
    /// Pass an assembly or we'll guess.
    /// </summary>
    public void ResolveTypes(Assembly assembly = null, bool throwOnError = false) {
      // Each type's CLR name is package name plus type name, e.g. package game and message Item
      // give game.Item.
      foreach (var kvp in types) {
        TypeElement type = kvp.Value;
        string classPath = type.package.name + "." + type.name;
        // With no assembly passed, the first type's assembly is found by searching the app domain,
        // then reused for later types.
        if (assembly == null) {
          assembly = FindAssembly(classPath);
        }
        if (assembly != null) {
          Type clrType = assembly.GetType(classPath, false);
          // A miss in the current assembly starts a fresh search, and the assembly it finds
          // replaces the current one for the rest of the loop.
          if (clrType == null) {
            assembly = FindAssembly(classPath);
            if (assembly != null) {
              clrType = assembly.GetType(classPath, true);
            }
          }
          type.type = clrType;
        }
        // Types that stay unresolved keep a null type unless throwOnError is set.
        if (type.type == null) {
          if (throwOnError) {
            throw new MissingMemberException(classPath);
          }
        }
      }

      // Fields are resolved in a second pass so that every message's type is set before any of its
      // fields are looked up.
      foreach (var typeElement in types.Values) {
        MessageElement message = typeElement as MessageElement;
        if (message != null) {
          foreach (var field in message.GetAllFields(null)) {
            ResolveFieldType(message, field, throwOnError);
          }
        }
      }
    }

    /// <summary>
    /// Binds a field to a CLR field on its group's type, falling back to the message's type. A
    /// reference field first tries its name plus REFERENCE_SUFFIX, then the plain name. oneOfType
    /// fields are skipped.
    /// </summary>
    void ResolveFieldType(MessageElement message, FieldElement field, bool throwOnError) {
      if (field.oneOfType) {
        return;
      }
      Type type = field.Parent.type; // specific field group, usually type is on the message type element
      if (type == null) {
        type = message.type;
      }
      if (type == null) {
        if (throwOnError) {
          throw new MissingMemberException(message.package.name + "." + message.name);
        }
        return;
      }
      if (field.type == FieldType.Reference) {
        field.field = type.GetField(field.name + FieldElement.REFERENCE_SUFFIX);
      }
      if (field.field == null) {
        field.field = type.GetField(field.name);
      }
      if (field.field == null) {
        if (throwOnError) {
          throw new MissingMemberException(message.type.FullName, field.name);
        }
      }
    }

    /// <summary>
    /// Returns the first loaded assembly that defines the class, or null.
    /// </summary>
    Assembly FindAssembly(string fullClassPath) {
      foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
        if (asm.GetType(fullClassPath, false) != null) {
          return asm;
        }
      }
      return null;
    }

    /// <summary>
    /// Uses the same key as AddType, so a nested enum is found only if name includes its parent
    /// class.
    /// </summary>
    public TypeElement GetType(string name, string packageName) {
      TypeElement type;
      string fullClassPath = packageName + "." + name;
      types.TryGetValue(fullClassPath, out type);
      return type;
    }

    /// <summary>
    /// Registers a type under its package-qualified name; a nested enum also gets its parent class,
    /// e.g. game.Item.Kind. A name already present throws.
    /// </summary>
    internal void AddType(TypeElement typeElement) {
      if (typeElement.schema == null) {
        throw new Exception("Missing schema reference in AddType: " + typeElement.name);
      }
      string name = typeElement is EnumElement && !string.IsNullOrEmpty(((EnumElement) typeElement).parentClassName) ?
        (typeElement.package.name + "." + ((EnumElement) typeElement).parentClassName + "." + typeElement.name) :
        typeElement.package.name + "." + typeElement.name;
      if (types.ContainsKey(name)) {
        throw new Exception("Multiple definition of type named: " + typeElement.name);
      }
      types.Add(name, typeElement);
    }

    /// <summary>
    /// Yields only schemas whose GetRootMessage is non-null, and is evaluated again each time it is
    /// enumerated.
    /// </summary>
    public IEnumerable<SuperSchema> RootSchemas {
      get { return schemasByPackage.Values.Where(schema => schema.GetRootMessage() != null); }
    }
  }
}
