/*
 * Tests the Scala descriptors that a FieldElement derives for each field kind. The fields come
 * from the game schema folder, the farm proto file, and a small inline schema whose referenced
 * table is a plain repeated root field. It also tests the plural, singular and comment-stripping
 * helpers in Utils.
 */
using valvivex;

namespace Valvivex.Tests;

public class DescriptorTests
{
	[Fact]
	public void ScalaDescriptorsByFieldKind()
	{
		FieldElement[] item = HyperSchema.Load(GameSchema.Dir).GetSchemaByPackage("game").GetMessage("Item", "game").fields;
		FieldElement[] barn = ProtoTests.LoadFarm().GetMessage("Barn", "farm").fields;

		// These are Item.name (optional), Barn.name (required with default "Red barn"), Barn.tags
		// (repeated), Item.kind (enum Kind, default Small) and Item.parent (a reference to Item,
		// whose id is a string, so it reads as String and defaults to None).
		var fields = new[] { item[1], barn[0], barn[2], item[3], item[5] }; // optional, required with default, repeated, enum, reference
		Assert.Equal(new[] { "String", "String", "String", "Kind", "String" }, fields.Select(f => f.scalaType));
		Assert.Equal(new object[] { "None", "\"Red barn\"", "Nil", "Kind.Small", "None" }, fields.Select(f => f.scalaDefaultValue));
		Assert.Equal(new[] { "STRING", "STRING", "STRING", "ENUM", "STRING" }, fields.Select(f => f.scalaWireFieldType));
		Assert.Equal(new[] { "Option[String]", "String", "scala.collection.mutable.ListBuffer[String]", "Kind", "Option[String]" }, fields.Select(f => f.scalaBuilderType));
		// An extension dictionary field keeps the row class name as its Scala type.
		Assert.Equal("StringKeyStringValuePair", item[4].scalaType);

		// Thing rows sit in the plain root field "things", not in the "database" list, so no index
		// is built for them.
		FieldElement parent = HyperSchema.Load(SchemaFolder.Write( // the table is a plain root field, with no index
			("package.json", """{"package": {"name": "loose"}}"""),
			("Loose.json", """{"message": {"name": "Loose", "fields": [{"name": "version", "tag": 1}, {"name": "things", "contract": "Repeated", "type": "Embedded", "table": "Thing", "tag": 2}], "database": []}}"""),
			("Thing.json", """{"message": {"name": "Thing", "fields": [{"name": "id", "type": "Uint32", "tag": 1}, {"name": "parent", "type": "Reference", "table": "Thing", "contract": "Required", "tag": 2}]}}""")))
			.GetSchemaByPackage("loose").GetMessage("Thing", "loose").fields[1];
		// The reference takes its wire and Scala types from Thing.id, a Uint32 (UINT32, Int). With
		// no index to name, the index property becomes "MissingFromRootDatabaseThing".
		Assert.Equal(("UINT32", "Int", "None", "MissingFromRootDatabaseThing"), (parent.scalaWireFieldType, parent.scalaType, parent.scalaDefaultValue, parent.scalaReferenceIndexProperty));
	}

	[Fact]
	public void UtilsPluralsAndComments()
	{
		// A word that is already plural ("items") comes back unchanged, as "sheep" does for
		// ToSingular.
		Assert.Equal(new[] { "entries", "items", "items" }, new[] { "entry", "item", "items" }.Select(Utils.ToPlural));
		Assert.Equal(new[] { "entry", "item", "sheep" }, new[] { "entries", "items", "sheep" }.Select(Utils.ToSingular));
		// The line comment goes up to its newline, which stays, and the block comment goes even
		// across a newline. That leaves "a ", "\n" and "b  c" with two spaces, and the final
		// newline is dropped.
		Assert.Equal("a \nb  c", Utils.StripComments("a // one\nb /* two\n three */ c\n"));
		// A comment on a last line with no newline is removed too, along with the space before it.
		Assert.Equal("a\nb", Utils.StripComments("a\nb // last line"));
	}
}
