/*
 * Static string helpers for name casing, simple English plural and singular forms, comment
 * stripping for proto text, and appending to an array in place.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace valvivex {
    public static class Utils {

        /// <summary>
        /// The name must be non-empty; an empty string throws on name[0].
        /// </summary>
        public static string LowerInitial(string name) {
            return Char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
        public static string UpperInitial(string name) {
            return Char.ToUpperInvariant(name[0]) + name.Substring(1);
        }
        /// <summary>
        /// Suffix rules only: Category gives Categories, Items stays as is, Item gives Items.
        /// </summary>
        public static string ToPlural(string name) {
          if (name.EndsWith("y")) {
            return name.Substring(0, name.Length - 1) + "ies";
          } else if (name.EndsWith("s")) {
            return name;
          } else {
            return name + "s";
          }
        }
        /// <summary>
        /// Categories gives Category, Items gives Item, and other names are returned unchanged.
        /// </summary>
        public static string ToSingular(string name) {
          if (name.EndsWith("ies")) {
            return name.Substring(0, name.Length - 3) + "y";
          } else if (name.EndsWith("s")) {
            return name.Substring(0, name.Length - 1);
          } else {
            return name;
          }
        }

        /// <summary>
        /// Line comments are replaced by a newline so statements on adjacent lines stay apart;
        /// block comments may span several lines.
        /// </summary>
        public static string StripComments(string text) {
          text = Regex.Replace(text, @"//.*?(\r|\n|$)", "\n");
          text = Regex.Replace(text, @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);
          return text.Trim();
        }

        /// <summary>
        /// Does nothing when the array or the item is null; otherwise grows the array by one and
        /// writes the item last, and through ref the caller's variable then holds the new array.
        /// </summary>
        public static void AddToArray<T>(ref T[] source, T toAdd) {
            if (source == null) {
              return;
            }
            if (toAdd == null) {
              return;
            }
            int startLen = source.Length;
            Array.Resize<T>(ref source, startLen + 1);
            source[startLen] = toAdd;
        }
    }
}
