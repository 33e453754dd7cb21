/*
 * Test helper that writes (path, text) pairs as files into a folder, creating subfolders such as
 * items/ as needed, and returns the folder so calls can nest.
 */
namespace Valvivex.Tests;

/// <summary>Writes schema or data files into a new temporary folder.</summary>
static class SchemaFolder
{
	public static string Write(params (string path, string text)[] files)
	{
		return WriteInto(Directory.CreateTempSubdirectory("valvivex").FullName, files);
	}

	public static string WriteInto(string dir, params (string path, string text)[] files)
	{
		foreach (var (path, text) in files)
		{
			string full = Path.Combine(dir, path);
			Directory.CreateDirectory(Path.GetDirectoryName(full));
			File.WriteAllText(full, text);
		}
		return dir;
	}
}
