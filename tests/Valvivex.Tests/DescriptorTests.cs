using valvivex;

namespace Valvivex.Tests;

public class DescriptorTests
{
	[Fact]
	public void ScalaDescriptorsByFieldKind()
	{
		FieldElement[] item = HyperSchema.Load(GameSchema.Dir).GetSchemaByPackage("game").GetMessage("Item", "game").fields;
		FieldElement[] barn = ProtoTests.LoadFarm().GetMessage("Barn", "farm").fields;

		var fields = new[] { item[1], barn[0], barn[2], item[3], item[5] }; // optional, required with default, repeated, enum, reference
		Assert.Equal(new[] { "String", "String", "String", "Kind", "String" }, fields.Select(f => f.scalaType));
		Assert.Equal(new object[] { "None", "\"Red barn\"", "Nil", "Kind.Small", "None" }, fields.Select(f => f.scalaDefaultValue));
		Assert.Equal(new[] { "STRING", "STRING", "STRING", "ENUM", "STRING" }, fields.Select(f => f.scalaWireFieldType));
		Assert.Equal(new[] { "Option[String]", "String", "scala.collection.mutable.ListBuffer[String]", "Kind", "Option[String]" }, fields.Select(f => f.scalaBuilderType));
		Assert.Equal("StringKeyStringValuePair", item[4].scalaType);
	}

	[Fact]
	public void UtilsPluralsAndComments()
	{
		Assert.Equal(new[] { "entries", "items", "items" }, new[] { "entry", "item", "items" }.Select(Utils.ToPlural));
		Assert.Equal(new[] { "entry", "item", "sheep" }, new[] { "entries", "items", "sheep" }.Select(Utils.ToSingular));
		Assert.Equal("a \nb  c", Utils.StripComments("a // one\nb /* two\n three */ c\n"));
	}
}
