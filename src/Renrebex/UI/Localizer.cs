using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Renrebex.UI
{
    /// <summary>
    /// Shows the UI string for a key on the Text beside it. The strings come from the English
    /// strings file in StreamingAssets, one "key=text" a line ("\n" in a text is a line break, a
    /// line starting with # is a comment); a key the file lacks shows as itself.
    /// </summary>
    public class Localizer : MonoBehaviour
    {
        public const string StringsFileName = "strings_en.txt";

        private static Dictionary<string, string> Strings;

        private Text Text;

        public Text GetText()
        {
            if (Text == null)
            {
                Text = GetComponent<Text>();
            }
            return Text;
        }

        /// <summary>
        /// The string's {0}, {1}… take args. A null key (no text for the case) empties the Text.
        /// </summary>
        public void Localize(string key, params object[] args)
        {
            string text = key == null ? string.Empty : Lookup(key);
            GetText().text = args.Length > 0 ? string.Format(text, args) : text;
        }

        public static string Lookup(string key)
        {
            if (Strings == null)
            {
                Strings = Load();
            }
            string text;
            return Strings.TryGetValue(key, out text) ? text : key;
        }

        private static Dictionary<string, string> Load()
        {
            Dictionary<string, string> strings = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(Path.Combine(Application.streamingAssetsPath, StringsFileName)))
            {
                int split = line.IndexOf('=');
                if (split <= 0 || line.StartsWith("#"))
                {
                    continue;
                }
                strings[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim().Replace("\\n", "\n");
            }
            return strings;
        }
    }

    public static class StringFormatHelper
    {
        public const char HairSpace = '\u200A';

        /// <summary>
        /// Groups thousands with a hair space: 1234567 gives "1 234 567" with hair spaces.
        /// </summary>
        public static string FormatWithHairSpace(int value)
        {
            return value.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', HairSpace);
        }
    }
}
