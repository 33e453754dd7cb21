/*
 * Tests SuperSchema's traversals over a Game. WalkAll gives its callback a stack of entries whose
 * top is the current value, and writes back any value the callback marks Updated. TransformAll
 * replaces leaf values. GetElementStack resolves dotted paths, WalkEmbedded lists field paths, and
 * CreateInstance fills required embedded members.
 */
using game;
using valvivex;

namespace Valvivex.Tests;

public class WalkTests
{
	/// <summary>
	/// An instance field, so each test gets the shared game schema through a fresh reference.
	/// </summary>
	readonly SuperSchema schema = HyperSchema.Load(GameSchema.Dir).GetSchemaByPackage("game");

	Game NewGame()
	{
		return new Game { title = "Quest", settings = new Settings { volume = 3 },
			items = new[] { new Item { id = "a", name = "Axe" }, new Item { id = "b", name = "Bow", parent_id = "a" } },
			animals = new Animal[] { new Cat { id = "tom", name = "Tom", lives = 9 } } };
	}

	[Fact]
	public void WalkAllVisitsEveryValueAndWritesBackUpdates()
	{
		Game game = NewGame();
		var paths = new List<string>();

		schema.WalkAll(schema.GetRootMessage(), game, stack =>
		{
			var top = stack[stack.Count - 1];
			// The first stack entry is the root, so it is skipped. A row shows up by its id
			// ("items/b"), and the reference shows under its schema name "parent".
			paths.Add(string.Join("/", stack.Skip(1).Select(s => s.GetPathElement())) + "=" + top.value);
			if (top.field.name == "name" || top.field.name == "volume")
			{
				top.value = top.value is int volume ? volume + 1 : ((string)top.value).ToUpper();
				// Updated makes the walk store top.value back into the object, so volume goes from
				// 3 to 4 and names become upper case.
				return SuperSchema.WalkResult.Updated;
			}
			return SuperSchema.WalkResult.Continue;
		});

		Assert.Contains("title=Quest", paths);
		Assert.Contains("settings/volume=3", paths);
		Assert.Contains("items/b/parent=a", paths);
		Assert.Contains("animals/tom/lives=9", paths);
		Assert.Equal(("AXE", "BOW", "TOM", 4), (game.items[0].name, game.items[1].name, game.animals[0].name, game.settings.volume));
	}

	[Fact]
	public void TransformAllReplacesLeafValues()
	{
		Game game = NewGame();

		schema.TransformAll(game, path =>
		{
			var leaf = path[path.Count - 1];
			// Only "Bow" starts with "B"; a false return leaves every other leaf as it was.
			if (leaf.value is not string text || !text.StartsWith("B"))
				return false;
			leaf.value = "Blade";
			return true;
		});

		Assert.Equal(new[] { "Axe", "Blade" }, game.items.Select(i => i.name));
		Assert.Equal("Quest", game.title);
	}

	[Fact]
	public void ElementStacksAndEmbeddedPaths()
	{
		MessageElement root = schema.GetRootMessage();

		Assert.Equal(new[] { "settings", "volume" }, schema.GetElementStack(root, "settings.volume").Select(f => f.name));
		Assert.Equal("Invalid path 'settings.loudness' - couldn't find loudness in Settings",
			Assert.Throws<Exception>(() => schema.GetElementStack(root, "settings.loudness")).Message);
		// settings is expanded into settings.volume, while tags and the tables are listed as
		// single entries. The root fields (tags has tag 6) come before the database tables (tags 4
		// and 5).
		Assert.Equal(new[] { "version", "title", "settings.volume", "tags", "items", "animals" },
			schema.WalkEmbedded(root).Select(stack => string.Join(".", stack.Select(f => f.name))));
	}

	[Fact]
	public void CreateInstanceFillsRequiredEmbeddedMembers()
	{
		var game = (Game)schema.CreateInstance(typeof(Game), schema.GetRootMessage());

		// settings is a Required embedded field, so it is created; the optional title stays null.
		Assert.NotNull(game.settings);
		Assert.Null(game.title);
	}
}
