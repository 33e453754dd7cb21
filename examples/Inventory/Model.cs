using valvivex;

namespace inventory
{
	// The classes that the schema in schema/inventory describes: "<package>.<message name>".
	public enum Category { Tools, Outdoor, Lighting }

	public class Item
	{
		public string id;
		public string name;
		public int quantity;
		public Category category;
		public StringKeyStringValuePair[] extra;
	}

	public class Inventory
	{
		public string version;
		public string title;
		public Item[] items = { };
	}
}
