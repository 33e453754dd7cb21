/*
 * Tests JsonBridge, which moves a Game between memory and a folder of files. Root scalars go to
 * root.json, the embedded settings to settings.json and the repeated tags to tags.json. Each row
 * of items and animals gets its own file, named by its id, with a yaml file read first when the
 * wrangler allows it. Each test builds a fresh bridge with Bridge(dir), which collects warnings
 * and errors and records the wrangler's hook calls, so the assertions can check what was reported.
 */
using valvivex;

namespace Valvivex.Tests
{
	using game;

	public class JsonBridgeTests
	{
		/// <summary>
		/// Loaded once and shared by every test; the tests only read it.
		/// </summary>
		static readonly SuperSchema schema = HyperSchema.Load(GameSchema.Dir).GetSchemaByPackage("game");

		/// <summary>
		/// xUnit makes a new class instance for each test, so these lists start empty in every
		/// test.
		/// </summary>
		readonly List<string> warnings = new List<string>(), errors = new List<string>(), yamlCalls = new List<string>();

		JsonBridge Bridge(string dir)
		{
			var bridge = new JsonBridge(dir, schema, new Wrangler { calls = yamlCalls });
			bridge.onWarn += warnings.Add;
			bridge.onError += errors.Add;
			return bridge;
		}

		/// <summary>
		/// Always asks for yaml to be read, and records each per-row hook as "&lt;hook&gt;
		/// &lt;table&gt;/&lt;id&gt;".
		/// </summary>
		class Wrangler : JsonBridge.JsonBridgeYamlWrangler
		{
			public List<string> calls;
			public bool JsonBridge_ShouldReadYaml() { return true; }
			public void JsonBridge_PostReadYaml(string table, string id, object value) { calls.Add("PostRead " + table + "/" + id); }
			public void JsonBridge_PostReadOperation() { }
			public void JsonBridge_PreWriteYaml(string table, string id, object value) { calls.Add("PreWrite " + table + "/" + id); }
			public void JsonBridge_PostWriteYaml(string table, string id, object value) { calls.Add("PostWrite " + table + "/" + id); }
		}

		[Fact]
		public void WriteAllThenReadAllGivesTheSameData()
		{
			string dir = Directory.CreateTempSubdirectory("valvivex").FullName;
			var game = new Game { version = "3", title = "Quest", settings = new Settings { volume = 7 },
				items = new[] { new Item { id = "a", name = "Axe", count = 2, kind = Kind.Big }, new Item { id = "b", name = "Bow", parent_id = "a" } },
				animals = new[] { new Animal { id = "rex", name = "Rex" } }, tags = new[] { "x", "y" } };

			Bridge(dir).WriteAll(game);

			// root.json holds only the root scalars, in name order ("title" before "version")
			// rather than schema order. Settings, tags and tables go to their own files.
			Assert.Equal(new[] { "title", "version" }, Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(dir, "root.json"))).Properties().Select(p => p.Name));
			Assert.Contains("\"volume\": 7", File.ReadAllText(Path.Combine(dir, "settings.json")));
			// Enum values are written by name.
			Assert.Contains("\"kind\": \"Big\"", File.ReadAllText(Path.Combine(dir, "items", "a.json")));
			Game read = Bridge(dir).ReadAll<Game>();
			Assert.Equal(new[] { "x", "y" }, Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(Path.Combine(dir, "tags.json"))).Select(t => (string)t));
			Assert.Equal(("3", "Quest", 7, "x,y"), (read.version, read.title, read.settings.volume, string.Join(",", read.tags)));
			// Comparing both arrays as JSON checks every member, including parent_id and the
			// default kind Small of "b".
			Assert.Equal(Newtonsoft.Json.JsonConvert.SerializeObject(game.items), Newtonsoft.Json.JsonConvert.SerializeObject(read.items));
			Assert.Empty(errors.Concat(warnings));
		}

		[Fact]
		public void MissingTagsFileGivesEmptyTagsAndIsCreated()
		{
			// Only root.json exists, so tags.json is missing.
			string dir = SchemaFolder.Write(("root.json", """{"version": "1"}"""));

			Bridge(dir).ReadAll<Game>();
			// The first read warns and creates tags.json. The second read finds it, so exactly one
			// such warning is left.
			Game game = Bridge(dir).ReadAll<Game>();

			Assert.Empty(game.tags);
			Assert.Single(warnings, w => w.StartsWith("No json file found for") && w.EndsWith("tags.json"));
		}

		[Fact]
		public void UnknownRowKeysAreExtensionEntriesAndGoBackOutAsMembers()
		{
			// "shiny" and "weight" are not fields of Item.
			string dir = SchemaFolder.Write(("root.json", """{"version": "1"}"""), ("items/x.json", """{"id": "x", "name": "Xylo", "shiny": "yes", "weight": 5}"""));

			Game game = Bridge(dir).ReadAll<Game>();

			Item x = Assert.Single(game.items);
			// Unknown keys become extension entries whose values are kept as JSON text: the string
			// stays quoted, the number does not.
			Assert.Equal(new[] { ("shiny", "\"yes\""), ("weight", "5") }, x.extra.Select(e => (e.key, e.value)));
			Bridge(dir).WriteAll(game);
			var written = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(dir, "items", "x.json")));
			// On writing, the entries go back out as top-level members with their JSON types, and
			// no "extra" member appears.
			Assert.Equal(("yes", 5, null), ((string)written["shiny"], (int)written["weight"], written["extra"]));
			Assert.Empty(errors);
		}

		[Fact]
		public void YamlRowIsReadBeforeItsJsonAndWrittenAgain()
		{
			// The same row exists as both yml and json, with different names.
			string dir = SchemaFolder.Write(("root.json", "{}"),
				("items/c.yml", "id: c\nname: Cup\ncount: 4\nkind: Big\nshiny: yes\n"), ("items/c.json", """{"id": "c", "name": "Old cup"}"""));

			Game game = Bridge(dir).ReadAll<Game>();

			Item c = Assert.Single(game.items);
			// The yaml values win, and its unknown key "shiny" becomes the single extension entry.
			Assert.Equal(("Cup", 4, Kind.Big, "shiny"), (c.name, c.count, c.kind, Assert.Single(c.extra).key));
			c.name = "Mug";
			Bridge(dir).WriteAll(game);
			// Both the yml and the json of the row are rewritten with the new name.
			Assert.Contains("name: Mug", File.ReadAllText(Path.Combine(dir, "items", "c.yml")));
			Assert.Contains("\"name\": \"Mug\"", File.ReadAllText(Path.Combine(dir, "items", "c.json")));
			// Each hook runs once per row, in read, pre-write, post-write order.
			Assert.Equal(new[] { "PostRead items/c", "PreWrite items/c", "PostWrite items/c" }, yamlCalls);
			Assert.Empty(errors);
		}

		[Fact]
		public void UnparsableYamlFallsBackToItsJson()
		{
			// A list item after a mapping key makes the yaml unparsable. There is no root.json
			// either, and neither case counts as an error.
			string dir = SchemaFolder.Write(("items/c.yml", "id: c\n- serialize: properties\n"), ("items/c.json", """{"id": "c", "name": "Cup"}"""));

			Game game = Bridge(dir).ReadAll<Game>();

			Assert.Equal("Cup", Assert.Single(game.items).name);
			Assert.Contains(warnings, w => w.StartsWith("Failed to parse"));
			Assert.Empty(errors);
		}

		[Fact]
		public void OneOfRowComesBackAsItsSubclass()
		{
			string dir = Directory.CreateTempSubdirectory("valvivex").FullName;
			// A Cat stored in the Animal table.
			Bridge(dir).WriteAll(new Game { animals = new Animal[] { new Cat { id = "tom", name = "Tom", lives = 9 } } });

			Game game = Bridge(dir).ReadAll<Game>();

			// The row comes back as a Cat, with its own field lives.
			Cat tom = Assert.IsType<Cat>(Assert.Single(game.animals));
			Assert.Equal(("Tom", 9), (tom.name, tom.lives));
		}

		[Fact]
		public void TypeHintIsFollowedOnlyWhenAskedAndOnlyForSubclasses()
		{
			// The Cat is written with a type hint, which Deserialize may follow.
			string json = ValvivexJson.Serialize(new Cat { id = "tom", lives = 9 }, null);

			// The hint is followed only when the flag is true and the hinted class derives from
			// the requested type. Item is no base of Cat, so the hint is ignored for it.
			Assert.Equal(9, Assert.IsType<Cat>(ValvivexJson.Deserialize<Animal>(json, true)).lives);
			Assert.IsType<Animal>(ValvivexJson.Deserialize<Animal>(json, false));
			Assert.IsType<Item>(ValvivexJson.Deserialize<Item>(json, true));
			// A plain Animal is written with no "__type" member.
			Assert.DoesNotContain("__type", ValvivexJson.Serialize(new Animal { id = "rex" }, null));
		}

		[Fact]
		public void ReadAllIntoKeepsRowsOlderThanNewerThan()
		{
			// One row file is dated an hour before "since" and one an hour after.
			string dir = SchemaFolder.Write(("items/old.json", """{"id": "old", "name": "on disk"}"""), ("items/new.json", """{"id": "new", "name": "on disk"}"""));
			DateTime since = DateTime.Now;
			File.SetLastWriteTime(Path.Combine(dir, "items", "old.json"), since.AddHours(-1));
			File.SetLastWriteTime(Path.Combine(dir, "items", "new.json"), since.AddHours(1));
			var game = new Game { items = new[] { new Item { id = "old", name = "in memory" }, new Item { id = "new", name = "in memory" } } };

			Bridge(dir).ReadAllInto(game, since);

			// Only the row whose file is newer than "since" is replaced from disk; the older one
			// keeps its in-memory value.
			Assert.Equal(new[] { ("new", "on disk"), ("old", "in memory") }, game.items.Select(i => (i.id, i.name)).OrderBy(i => i.id));
		}

		[Fact]
		public void RowErrorsAreReportedAndNullRowIsDeleted()
		{
			// The file named a holds the id "b", and memory holds two rows with id "a".
			string dir = SchemaFolder.Write(("items/a.json", """{"id": "b"}"""));
			var game = new Game { items = new[] { new Item { id = "a" }, new Item { id = "a" } } };

			Bridge(dir).ReadAllInto(game);
			// Writing null for a row deletes its file.
			Bridge(dir).WritePath("items", "a", null);

			Assert.Contains(warnings, w => w.StartsWith("Duplicate id found: items/a"));
			Assert.Contains(warnings, w => w.StartsWith("Key/filename mismatch"));
			Assert.False(File.Exists(Path.Combine(dir, "items", "a.json")));
		}
	}
}
