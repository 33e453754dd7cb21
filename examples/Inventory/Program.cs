/*
 * Loads the "inventory" package from the schema folder, reads the data folder through a JsonBridge
 * into an Inventory, prints its root fields and each item with its extra pairs, then writes the
 * same object back. Returns 2 for a wrong argument count, 1 if onError fired, otherwise 0.
 */
using System;
using System.IO;
using valvivex;

namespace inventory
{
	/// <summary>
	/// Reads a data folder by its schema, prints it, and writes it back.
	/// Usage: Inventory &lt;schema folder&gt; &lt;data folder&gt;
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: Inventory <schema folder> <data folder>");
				return 2;
			}

			SuperSchema schema = HyperSchema.Load(args[0]).GetSchemaByPackage("inventory");
			var bridge = new JsonBridge(args[1], schema);
			int errors = 0;
			bridge.onWarn += message => Console.WriteLine("warning: " + message);
			// The handler stays attached through WriteAll, so any error reported while writing
			// also counts toward exit code 1.
			bridge.onError += message => { errors++; Console.WriteLine("error: " + message); };

			Inventory inventory = bridge.ReadAll<Inventory>();
			foreach (FieldElement field in schema.GetRootFields())
			{
				Console.WriteLine(field.name + ": " + field.field.GetValue(inventory));
			}
			foreach (Item item in inventory.items)
			{
				Console.WriteLine("item " + item.id + ": " + item.name + ", " + item.quantity + ", " + item.category);
				foreach (StringKeyStringValuePair entry in item.extra ?? new StringKeyStringValuePair[0])
				{
					Console.WriteLine("  extension " + entry.key + " = " + entry.value);
				}
			}

			bridge.WriteAll(inventory);
			Console.WriteLine("written back to " + Path.GetFullPath(args[1]));
			return errors == 0 ? 0 : 1;
		}
	}
}
