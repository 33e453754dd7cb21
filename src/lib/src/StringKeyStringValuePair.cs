namespace valvivex
{
	/// <summary>
	/// The row of an extension dictionary: a key that is not a field of the row, and its value.
	/// </summary>
	public class StringKeyStringValuePair
	{
		public string key;
		/// <summary>
		/// Holds the member's JSON text, so a string keeps its quotes ("\"yes\"").
		/// </summary>
		public string value;
	}
}
