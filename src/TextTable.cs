/*
 * Loads a comma-separated text table in which the first row lists the language names after a key
 * column. Each later row holds a key followed by one text per language, and only the column of the
 * chosen language is stored. After the first load, later loads are ignored.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class TextTable {
	private static List<string> allLanguages;
	private static Dictionary<string, string> table;
	private static int currLanguage;

	public static Font specialFont;

	public static int LanguageCount {
		get {
			return allLanguages.Count;
		}
	}

	public static List<string> GetLanguageOptions() {
		return allLanguages;
	}

	public static int GetLanguageIndex() {
		return currLanguage;
	}

	public static string GetLanguage(int index) {
		if (index < 0 || index >= allLanguages.Count) {
			return null;
		}

		return allLanguages[index];
	}

	/// <summary>
	/// Returns an empty string, not null, for a null or unknown key.
	/// </summary>
	public static string getValue(string forKey) {
		if (forKey != null && table.TryGetValue(forKey, out string output)) {
			return output;
		}
		return "";
	}

	public static void LoadTexts(TextAsset file) {
		if (table != null) return;

		table = new Dictionary<string, string>();


		// Lines are split on CRLF only, and empty lines are dropped.
		string[] lines = file.text.Split(new string[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
		string[] firstLine = lines[0].Split(',');
		allLanguages = new List<string>();
		for (int i = 1; i < firstLine.Length; i++) {
			allLanguages.Add(firstLine[i]);
		}

		// If the saved language is not in the header, currLanguage keeps its value, which is 0,
		// the first language, on a first load.
		string def = PlayerPrefs.GetString("Language", "English");
		if (def.StartsWith("Russian")) {
			specialFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
		}

		if (allLanguages.Contains(def)) {
			currLanguage = allLanguages.IndexOf(def);
		}

		// With the header "Key,English,German" and German chosen, the index is 1 and the column is
		// 2.
		int columnIndex = currLanguage + 1;

		for (int i = 1; i < lines.Length; i++) {
			string[] values = lines[i].Split(',');
			// A '#' stands for a comma, because commas separate the columns, and a literal \n
			// becomes a newline. A duplicate key makes Add throw.
			table.Add(values[0], values[columnIndex].Replace('#', ',').Replace("\\n", "\n"));
		}
	}
}
