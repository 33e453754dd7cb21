/*
 * Defines the C# classes of package "game" and writes a matching schema folder once into a temp
 * directory; the descriptor, bridge, schema and walk tests all read that folder. The schema covers
 * each field kind: a required embedded Settings, repeated string tags, the database tables items
 * and animals, and the enum Kind with default Small. It also has an extension dictionary, a
 * reference "parent", inheritance by baseClass (Cat of Animal, tag 10) and inheritance by
 * baseField (Pet embedding Animal).
 */
using valvivex;

namespace game
{
	public enum Kind { Small, Big }
	public class Settings { public int volume; }
	/// <summary>
	/// The schema field "parent" is a Reference; ResolveTypes binds it to the C# field parent_id.
	/// extra starts empty rather than null.
	/// </summary>
	public class Item { public string id; public string name; public int count; public Kind kind; public StringKeyStringValuePair[] extra = { }; public string parent_id; }
	public class Animal { public string id; public string name; }
	public class Cat : Animal { public int lives; }
	public class Game { public string version; public string title; public Settings settings; public Item[] items = { }; public Animal[] animals = { }; public string[] tags = { }; }
}

namespace Valvivex.Tests
{
	/// <summary>The schema folder of package "game", whose classes are above.</summary>
	static class GameSchema
	{
		/// <summary>
		/// Pet has no C# class, so only tests that never bind or create a Pet instance may use it.
		/// </summary>
		public static readonly string Dir = SchemaFolder.Write(
			("package.json", """{"package": {"name": "game"}}"""),
			("Game.json", """{"message": {"name": "Game", "fields": [{"name": "version", "tag": 1}, {"name": "title", "tag": 2}, {"name": "settings", "type": "Embedded", "table": "Settings", "contract": "Required", "tag": 3}, {"name": "tags", "contract": "Repeated", "tag": 6}], "database": [{"name": "items", "table": "Item", "tag": 4}, {"name": "animals", "table": "Animal", "tag": 5}]}}"""),
			("Settings.json", """{"message": {"name": "Settings", "fields": [{"name": "volume", "type": "Int32", "tag": 1}]}}"""),
			("Item.json", """{"message": {"name": "Item", "fields": [{"name": "id", "tag": 1}, {"name": "name", "tag": 2}, {"name": "count", "type": "Int32", "tag": 3}, {"name": "kind", "type": "Embedded", "table": "Kind", "tag": 4}, {"name": "extra", "type": "ExtensionDictionary", "tag": 5}, {"name": "parent", "type": "Reference", "table": "Item", "tag": 6}]}}"""),
			("Kind.json", """{"enumeration": {"name": "Kind", "values": [{"name": "Small", "tag": 0}, {"name": "Big", "tag": 1}], "defaultValue": "Small"}}"""),
			("Animal.json", """{"message": {"name": "Animal", "fields": [{"name": "id", "tag": 1}, {"name": "name", "tag": 2}]}}"""),
			("Cat.json", """{"message": {"name": "Cat", "baseClass": "Animal", "baseClassTag": 10, "fields": [{"name": "lives", "type": "Int32", "tag": 1}]}}"""),
			("Pet.json", """{"message": {"name": "Pet", "baseField": "base", "fields": [{"name": "nick", "tag": 1}, {"name": "base", "type": "Embedded", "table": "Animal", "tag": 2}, {"name": "owner", "tag": 3}]}}"""));
	}
}
