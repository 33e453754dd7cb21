/*
 * Tests reading proto2 text: LoadFarm writes Farm to a temp .proto file and loads it through
 * HyperSchema.Load. ParseRefusesUnknownTopLevelKeyword checks ProtoParser.Parse directly, both
 * counting statements and rejecting an unknown keyword.
 */
using valvivex;

namespace Valvivex.Tests;

public class ProtoTests
{
	/// <summary>
	/// This text has comments, an option, an import, a nested enum and explicit defaults.
	/// other.proto is never written, and loading still succeeds.
	/// </summary>
	public const string Farm = """
		// the farm
		package farm;
		option java_package = "org.farm";
		import "other.proto";
		/* a barn
		   with stalls */
		message Barn {
		  enum Size { SMALL = 0; LARGE = 1; }
		  required string name = 1 [default = "Red barn"];
		  optional int32 stalls = 2;
		  repeated string tags = 3;
		  optional Barn.Size size = 4 [default = LARGE];
		  optional Colour colour = 5;
		}
		enum Colour { RED = 1; BLUE = 2; }
		""";

	public static SuperSchema LoadFarm()
	{
		string file = Path.Combine(Directory.CreateTempSubdirectory("valvivex").FullName, "farm.proto");
		File.WriteAllText(file, Farm);
		return HyperSchema.Load(file).GetSchemaByPackage("farm");
	}

	[Fact]
	public void LoadsProto2File()
	{
		SuperSchema farm = LoadFarm();

		FieldElement[] fields = farm.GetMessage("Barn", "farm").fields;
		Assert.Equal(new[] { "name", "stalls", "tags", "size", "colour" }, fields.Select(f => f.name));
		Assert.Equal(new[] { FieldContract.Required, FieldContract.Optional, FieldContract.Repeated, FieldContract.Optional, FieldContract.Optional }, fields.Select(f => f.contract));
		Assert.Equal(new[] { FieldType.String, FieldType.Int32, FieldType.String, FieldType.Enumeration, FieldType.Enumeration }, fields.Select(f => f.type));
		// Barn.size defaults to LARGE as declared. colour declares no default yet gets RED, the
		// first value of Colour, even though its number is 1.
		Assert.Equal(new object[] { "Red barn", null, null, "LARGE", "RED" }, fields.Select(f => f.defaultValue));
		// The nested enum keeps Barn as its parent class, and its package is "farm.Barn".
		Assert.Equal(("Size", "Barn", "farm.Barn"), (fields[3].tableType.name, ((EnumElement)fields[3].tableType).parentClassName, fields[3].tablePackage));
		Assert.Same(farm.GetType("Colour"), fields[4].tableType);
	}

	[Fact]
	public void ParseRefusesUnknownTopLevelKeyword()
	{
		// Three statements are counted: package, message and enum; the line comment after the
		// package is not one.
		Assert.Equal(3, ProtoParser.Parse("package a; // x\nmessage M { optional bool b = 1; }\nenum E { X = 0; }").Count);

		var e = Assert.Throws<Exception>(() => ProtoParser.Parse("package a;\nservice Search { }"));
		// The message quotes the whole rejected statement.
		Assert.Equal("Unhandled type: service Search { }", e.Message);
	}
}
