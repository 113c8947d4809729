/*
 * Turns each config part's JSON into objects in dependency order: save-me types, then difficulty
 * packages that look theirs up by id, segments, and levels that look up both segments and
 * packages. Each part must itself be an array of objects. Missing text, a goodChance outside 0 to
 * 1 or a non-digit index throws FormatException, and an id that isn't known throws
 * KeyNotFoundException.
 */
using System.Collections.Generic;
using System.Globalization;
using Renrebex.ColorSwitch.Hrle.Data;
using Renrebex.Util;
using SimpleJSON;

namespace Renrebex.ColorSwitch.Hrle
{
	/// <summary>
	/// Reads the config parts from JSON arrays of entries. No JSON (no cache yet) gives an empty
	/// part; a malformed entry or a key naming nothing known throws.
	/// </summary>
	public class HrleUnmarshaller
	{
		public Dictionary<string, HrleSaveMeType> UnmarshalSaveMeTypes(JSONNode saveMeTypesJ)
		{
			Dictionary<string, HrleSaveMeType> saveMeTypes = new Dictionary<string, HrleSaveMeType>();
			foreach (JSONClass entry in Entries(saveMeTypesJ))
			{
				string id = Text(entry, "id");
				// A repeated id replaces the earlier entry, so the last entry with that id wins.
				saveMeTypes[id] = new HrleSaveMeType(id, Chance(entry));
			}
			return saveMeTypes;
		}

		public Dictionary<string, HrleDifficultyPackage> UnmarshalDifficultyPackages(
			JSONNode diffPacksJ,
			Dictionary<string, HrleSaveMeType> saveMeTypes)
		{
			Dictionary<string, HrleDifficultyPackage> diffPacks = new Dictionary<string, HrleDifficultyPackage>();
			foreach (JSONClass entry in Entries(diffPacksJ))
			{
				string id = Text(entry, "id");
				// saveMeTypes must come from UnmarshalSaveMeTypes first: a missing save-me key
				// throws through Text, and an unknown one throws through Resolve.
				diffPacks[id] = new HrleDifficultyPackage(id, Chance(entry), Resolve(saveMeTypes, Text(entry, "saveMeType")));
			}
			return diffPacks;
		}

		public Dictionary<string, HrleSegment> UnmarshalSegments(JSONNode segmentsJ)
		{
			Dictionary<string, HrleSegment> segments = new Dictionary<string, HrleSegment>();
			foreach (JSONClass entry in Entries(segmentsJ))
			{
				string id = Text(entry, "id");
				segments[id] = new HrleSegment(id);
			}
			return segments;
		}

		/// <summary>
		/// Each entry needs at least one difficulty package; the first is its chosen one.
		/// </summary>
		public List<HrleLevel> UnmarshalLevels(
			JSONNode levelsJ,
			Dictionary<string, HrleSegment> segments,
			Dictionary<string, HrleDifficultyPackage> diffPacks)
		{
			List<HrleLevel> levels = new List<HrleLevel>();
			foreach (JSONClass entry in Entries(levelsJ))
			{
				List<HrleDifficultyPackage> packages = new List<HrleDifficultyPackage>();
				// The entry's difficultyPackages value must be an array of package ids; each id is
				// resolved in order, so the first id listed becomes the chosen package.
				foreach (JSONNode key in Array(entry["difficultyPackages"], "difficultyPackages").Childs)
				{
					packages.Add(Resolve(diffPacks, key.Value));
				}
				// An empty array reaches this check, since a missing key already fails in Array.
				if (packages.Count == 0)
				{
					throw new System.FormatException("Level entry without difficulty packages: " + entry);
				}
				levels.Add(new HrleLevel(
					Index(entry, "world"),
					Index(entry, "stage"),
					Index(entry, "level"),
					Resolve(segments, Text(entry, "segment")),
					packages,
					packages[0]));
			}
			return levels;
		}

		private static IEnumerable<JSONClass> Entries(JSONNode partJ)
		{
			if (partJ == null)
			{
				// Entries is an iterator, so this check and the throws below run only as the
				// foreach in each caller enumerates it.
				yield break;
			}
			foreach (JSONNode entry in Array(partJ, "entries").Childs)
			{
				// A child that is a string, number or array has no object form, so the whole part
				// is rejected.
				if (entry.AsObject == null)
				{
					throw new System.FormatException("Entry is not an object: " + entry);
				}
				yield return entry.AsObject;
			}
		}

		private static JSONArray Array(JSONNode node, string name)
		{
			if (node.AsArray == null)
			{
				throw new System.FormatException("Expected an array of " + name + ": " + node);
			}
			return node.AsArray;
		}

		private static string Text(JSONClass entry, string key)
		{
			string value = entry[key].Value;
			// Empty or missing values count as absent, so later parsing never sees an empty
			// string.
			if (!StringUtils.HasText(value))
			{
				throw new System.FormatException("Missing '" + key + "' in " + entry);
			}
			return value;
		}

		private static float Chance(JSONClass entry)
		{
			float chance;
			// InvariantCulture makes "0.25" parse as 0.25 whatever the device locale; "1.5" parses
			// but is rejected by the range check, and so is "-0.1".
			if (!float.TryParse(Text(entry, "goodChance"), NumberStyles.Float, CultureInfo.InvariantCulture, out chance)
				|| chance < 0f || chance > 1f)
			{
				throw new System.FormatException("'goodChance' must be a number from 0 to 1 in " + entry);
			}
			return chance;
		}

		private static int Index(JSONClass entry, string key)
		{
			int index;
			// NumberStyles.None accepts digits only: "3" and "03" give 3, while "-1", " 3" and
			// "+3" throw.
			if (!int.TryParse(Text(entry, key), NumberStyles.None, CultureInfo.InvariantCulture, out index))
			{
				throw new System.FormatException("'" + key + "' must be an index in " + entry);
			}
			return index;
		}

		private static T Resolve<T>(Dictionary<string, T> known, string key)
		{
			T value;
			// A null dictionary is treated like a missing key, so the caller gets
			// KeyNotFoundException rather than a null reference.
			if (known == null || !known.TryGetValue(key, out value))
			{
				throw new KeyNotFoundException("Unknown key '" + key + "'");
			}
			return value;
		}
	}
}
