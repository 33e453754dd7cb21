/*
 * Tests schema loading: all validation problems gathered into one exception, dependencies across
 * packages, and the on-disk cache refreshed by file times. It also tests binding schema elements
 * to C# types, and inheritance by baseClass and baseField. Problems writes the given files to a
 * fresh folder and returns the message of the exception that Load throws.
 */
using valvivex;

namespace Valvivex.Tests;

public class SchemaTests
{
	/// <summary>
	/// A List&lt;int&gt; field, used to show that csConvert parses text into the list's item type.
	/// </summary>
	public class Bag { public List<int> counts; }

	static string Problems(params (string path, string text)[] files)
	{
		return Assert.Throws<Exception>(() => HyperSchema.Load(SchemaFolder.Write(files))).Message;
	}

	[Fact]
	public void LoadListsEachValidationProblem()
	{
		// Bad has no version field and reuses tag 1, and Row has no id, so there is no primary
		// key. Row also has a hyphenated name and a reference to Thing, which is not a table of
		// the database.
		string message = Problems(
			("package.json", """{"package": {"name": "bad"}}"""),
			("Bad.json", """{"message": {"name": "Bad", "fields": [{"name": "title", "tag": 1}, {"name": "subtitle", "tag": 1}], "database": [{"name": "rows", "table": "Row", "tag": 2}]}}"""),
			("Row.json", """{"message": {"name": "Row", "fields": [{"name": "bad-name", "tag": 1}, {"name": "thing", "type": "Reference", "table": "Thing", "tag": 2}]}}"""),
			("Thing.json", """{"message": {"name": "Thing", "fields": [{"name": "id", "tag": 1}]}}"""));

		// Every problem is listed in one message after this prefix, instead of the load stopping
		// at the first.
		Assert.StartsWith("Error loading schemas: ", message);
		Assert.Contains("Root database schema 'Bad' requires a String field named 'version'", message);
		Assert.Contains("Database table has no primary. table name: 'rows'", message);
		Assert.Contains("Bad.subtitle tag 1 colliding with title", message);
		Assert.Contains("Row invalid value name: 'bad-name'", message);
		Assert.Contains("Row.thing column to non-existant table column Thing.id", message);
	}

	[Fact]
	public void DependenciesAreLoadedAndReferencedAcrossPackages()
	{
		string parent = Directory.CreateTempSubdirectory("valvivex").FullName;
		// "other" is a sibling folder of "main", which points to it by the relative path
		// "../other".
		SchemaFolder.WriteInto(Path.Combine(parent, "other"),
			("package.json", """{"package": {"name": "other"}}"""),
			("Other.json", """{"message": {"name": "Other", "fields": [{"name": "version", "tag": 1}], "database": [{"name": "things", "table": "Thing", "tag": 2}]}}"""),
			("Thing.json", """{"message": {"name": "Thing", "fields": [{"name": "id", "tag": 1}]}}"""));
		string main = SchemaFolder.WriteInto(Path.Combine(parent, "main"),
			("package.json", """{"package": {"name": "main"}, "dependencies": ["../other"]}"""),
			("Main.json", """{"message": {"name": "Main", "fields": [{"name": "version", "tag": 1}], "database": [{"name": "orders", "table": "Order", "tag": 2}]}}"""),
			("Order.json", """{"message": {"name": "Order", "fields": [{"name": "id", "tag": 1}, {"name": "thing", "type": "Reference", "table": "Thing", "tablePackage": "other", "tag": 2}]}}"""));

		HyperSchema hyper = HyperSchema.Load(main);

		SuperSchema other = hyper.GetSchemaByPackage("other");
		// The reference in main resolves to the very Thing element of package other.
		Assert.Same(other.GetType("Thing"), hyper.GetSchemaByPackage("main").GetMessage("Order", "main").fields[1].tableType);
		Assert.Equal(new[] { other }, hyper.GetSchemaByPackage("main").GetDependencies());
		Assert.Equal(new[] { "main", "other" }, hyper.RootSchemas.Select(s => s.PackageName).Order());
		// Loading two folders gives three schemas: main, its dependency other, and shop.
		Assert.Equal(3, HyperSchema.Load(new[] { main, LoadTests.ShopSchema() }).GetAllSchemas().Count);
	}

	[Fact]
	public void CacheIsWrittenReadAndRefreshedByNewerSchemaFiles()
	{
		string dir = LoadTests.ShopSchema();
		string cacheDir = Directory.CreateTempSubdirectory("valvivex").FullName;
		HyperSchema.Load(dir, cacheDir);
		// The cache file is named after the package.
		Assert.True(File.Exists(Path.Combine(cacheDir, "shop.json")));
		string itemFile = Path.Combine(dir, "Item.json");
		File.WriteAllText(itemFile, File.ReadAllText(itemFile).Replace("\"name\": \"name\"", "\"name\": \"title\""));
		// Item.json now renames "name" to "title" but is dated before the cache, so the cache is
		// used.
		File.SetLastWriteTime(itemFile, DateTime.Now.AddHours(-1));

		SuperSchema cached = HyperSchema.Load(dir, cacheDir).GetSchemaByPackage("shop");

		// The cached schema still has the old names, and keeps field types, enum tags, root fields
		// and indexes.
		Assert.Equal(new[] { "id", "name", "colour" }, cached.GetMessage("Item", "shop").fields.Select(f => f.name));
		Assert.Equal(FieldType.Enumeration, cached.GetMessage("Item", "shop").fields[2].type);
		Assert.Equal(new[] { 0, 1 }, ((EnumElement)cached.GetType("Colour")).values.Select(v => v.tag));
		Assert.Equal(new[] { "version", "items" }, cached.GetRootMessage().fields.Select(f => f.name));
		Assert.Single(cached.GetRootDirectoryFields()[0].indexes);

		// Once Item.json is newer than the cache, it is read again.
		File.SetLastWriteTime(itemFile, DateTime.Now.AddHours(1));
		Assert.Equal("title", HyperSchema.Load(dir, cacheDir).GetSchemaByPackage("shop").GetMessage("Item", "shop").fields[1].name);

		// a later folder's stale cache is found while an earlier folder's cache is newer than any schema file
		string other = SchemaFolder.WriteInto(Path.Combine(Directory.CreateTempSubdirectory("valvivex").FullName, "other"),
			("package.json", """{"package": {"name": "other"}}"""),
			("Other.json", """{"message": {"name": "Other", "fields": [{"name": "version", "tag": 1}], "database": [{"name": "things", "table": "Thing", "tag": 2}]}}"""),
			("Thing.json", """{"message": {"name": "Thing", "fields": [{"name": "id", "tag": 1}]}}"""));
		HyperSchema.Load(new[] { dir, other }, cacheDir);
		// The shop cache is dated 3 hours ahead, later than the 2-hour date of the changed
		// Thing.json. The change is still seen, so each folder is checked against its own cache.
		File.SetLastWriteTime(Path.Combine(cacheDir, "shop.json"), DateTime.Now.AddHours(3));
		SchemaFolder.WriteInto(other, ("Thing.json", """{"message": {"name": "Thing", "fields": [{"name": "id", "tag": 1}, {"name": "label", "tag": 2}]}}"""));
		File.SetLastWriteTime(Path.Combine(other, "Thing.json"), DateTime.Now.AddHours(2));
		Assert.Equal(2, HyperSchema.Load(new[] { dir, other }, cacheDir).GetSchemaByPackage("other").GetMessage("Thing", "other").fields.Length);
	}

	[Fact]
	public void ResolveTypesBindsClassesAndFields()
	{
		HyperSchema hyper = HyperSchema.Load(GameSchema.Dir);
		hyper.ResolveTypes();

		MessageElement item = hyper.GetSchemaByPackage("game").GetMessage("Item", "game");
		Assert.Equal(typeof(game.Item), item.type);
		Assert.Equal(typeof(game.Item).GetField("parent_id"), item.fields[5].field);
		Assert.Equal(typeof(game.Kind), hyper.GetType("Kind", "game").type);
		// "3" becomes the int 3 for a List<int> field.
		Assert.Equal(3, new FieldElement { field = typeof(Bag).GetField("counts") }.csConvert("3"));

		HyperSchema unbound = HyperSchema.Load(LoadTests.ShopSchema());
		// The shop classes have no C# types, so ResolveTypes with true as its second argument
		// throws, naming "shop.Colour".
		Assert.Equal("shop.Colour", Assert.Throws<MissingMemberException>(() => unbound.ResolveTypes(null, true)).Message);
	}

	[Fact]
	public void InheritanceByBaseClassAndBaseField()
	{
		SuperSchema schema = HyperSchema.Load(GameSchema.Dir).GetSchemaByPackage("game");
		MessageElement animal = schema.GetMessage("Animal", "game");

		// Cat's baseClass gives Animal a oneOf entry named Cat, with baseClassTag 10.
		FieldElement oneOf = Assert.Single(animal.oneOf);
		Assert.Equal(("Cat", 10, true), (oneOf.name, oneOf.tag, oneOf.oneOfType));
		// For a Cat instance, Cat's own fields follow the oneOf entry; for a plain Animal the list
		// stops at it.
		Assert.Equal(new[] { "id", "name", "Cat", "lives" }, animal.GetAllFields(new game.Cat()).Select(f => f.name));
		Assert.Equal(new[] { "id", "name", "Cat" }, animal.GetAllFields(new game.Animal()).Select(f => f.name));
		// Pet's baseField "base" is replaced by Animal's fields, placed first, followed by Pet's
		// other fields.
		Assert.Equal(new[] { "id", "name", "Cat", "nick", "owner" }, schema.GetMessage("Pet", "game").GetAllFields().Select(f => f.name));

		// Animal declares the oneOf tag as 11, while Cat's baseClassTag is 10.
		Assert.Contains("Mismatch of Cat baseClassTag 10 and tag found in Animal 11", Problems(
			("package.json", """{"package": {"name": "zoo"}}"""),
			("Animal.json", """{"message": {"name": "Animal", "fields": [{"name": "id", "tag": 1}], "oneOf": [{"table": "Cat", "tag": 11}]}}"""),
			("Cat.json", """{"message": {"name": "Cat", "baseClass": "Animal", "baseClassTag": 10}}""")));
	}
}
