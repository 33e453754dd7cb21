/*
 * Tests loading a JSON schema folder for package "shop": its root message, the database table with
 * its default index, and an embedded field that turns out to be an enumeration.
 */
using valvivex;

namespace Valvivex.Tests;

public class LoadTests
{
	/// <summary>
	/// Writes the base folder under a "shop" subfolder of a fresh temp directory, then writes
	/// "more" over it, so a path given there replaces the base file.
	/// </summary>
	public static string ShopSchema(params (string path, string text)[] more)
	{
		string dir = Path.Combine(Directory.CreateTempSubdirectory("valvivex").FullName, "shop");
		SchemaFolder.WriteInto(dir,
			("package.json", """{"package": {"name": "shop"}}"""),
			("Shop.json", """{"message": {"name": "Shop", "fields": [{"name": "version", "tag": 1}], "database": [{"name": "items", "table": "Item", "tag": 2}]}}"""),
			("Item.json", """{"message": {"name": "Item", "fields": [{"name": "id", "tag": 1}, {"name": "name", "tag": 2}, {"name": "colour", "type": "Embedded", "table": "Colour", "tag": 3}]}}"""),
			("Colour.json", """{"enumeration": {"name": "Colour", "values": [{"name": "Red", "tag": 0}, {"name": "Blue", "tag": 1}], "defaultValue": "Blue"}}"""));
		return SchemaFolder.WriteInto(dir, more);
	}

	[Fact]
	public void LoadsJsonSchemaFolder()
	{
		SuperSchema shop = HyperSchema.Load(ShopSchema()).GetSchemaByPackage("shop");

		MessageElement root = shop.GetRootMessage();
		Assert.Equal("Shop", root.name);
		FieldElement items = Assert.Single(shop.GetRootDirectoryFields());
		Assert.Equal(("items", FieldContract.Repeated, FieldType.Embedded), (items.name, items.contract, items.type));
		// No index is declared in Shop.json, yet the table gets "itemById" over its id.
		IndexField index = Assert.Single(items.indexes);
		Assert.Equal("itemById", index.name);
		Assert.Equal(new[] { "id" }, index.fields);

		FieldElement colour = shop.GetMessage("Item", "shop").fields[2];
		// The field is declared Embedded, but its table is an enumeration, so its type becomes
		// Enumeration and it takes the enum's defaultValue "Blue".
		Assert.Equal(FieldType.Enumeration, colour.type);
		Assert.Equal("Blue", colour.defaultValue);
		Assert.Same(shop.GetType("Colour"), colour.tableType);
	}
}
