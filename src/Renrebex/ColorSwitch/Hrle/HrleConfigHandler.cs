using System.IO;
using System.Net.Http;
using Renrebex.Util;
using Renrebex.Web;
using SimpleJSON;
using UnityEngine;

namespace Renrebex.ColorSwitch.Hrle
{
	/// <summary>
	/// Where the config parts come from: save-me types and difficulty packages bundled in
	/// StreamingAssets/Hrle, a cache of each downloaded part in the persistent folder, and the
	/// downloads themselves over HTTP.
	/// </summary>
	public class HrleConfigHandler
	{
		private const string Tag = "HrleHamster";

		private static readonly HttpClient Client = new HttpClient { Timeout = System.TimeSpan.FromSeconds(15) };

		public HrleConfigCacheHandler SaveMeTypeConfigCacheHandler { get; private set; }

		public HrleConfigCacheHandler DifficultyPackageConfigCacheHandler { get; private set; }

		public HrleConfigCacheHandler SegmentConfigCacheHandler { get; private set; }

		public HrleConfigCacheHandler LevelConfigCacheHandler { get; private set; }

		public HrleConfigHandler()
		{
			SaveMeTypeConfigCacheHandler = new HrleConfigCacheHandler("hrle_saveme_types.json");
			DifficultyPackageConfigCacheHandler = new HrleConfigCacheHandler("hrle_difficulty_packages.json");
			SegmentConfigCacheHandler = new HrleConfigCacheHandler("hrle_segments.json");
			LevelConfigCacheHandler = new HrleConfigCacheHandler("hrle_levels.json");
		}

		public JSONNode LoadSaveMeTypesBundle()
		{
			return ReadJson(Path.Combine(Application.streamingAssetsPath, "Hrle", "saveme_types.json"));
		}

		public JSONNode LoadDifficultyPackagesBundle()
		{
			return ReadJson(Path.Combine(Application.streamingAssetsPath, "Hrle", "difficulty_packages.json"));
		}

		public JSONNode LoadSaveMeTypesCache()
		{
			return SaveMeTypeConfigCacheHandler.Load();
		}

		public JSONNode LoadDifficultyPackagesCache()
		{
			return DifficultyPackageConfigCacheHandler.Load();
		}

		public JSONNode LoadSegmentsCache()
		{
			return SegmentConfigCacheHandler.Load();
		}

		public JSONNode LoadLevelsCache()
		{
			return LevelConfigCacheHandler.Load();
		}

		public JSONNode FetchSaveMeTypes(string url)
		{
			return Fetch(url);
		}

		public JSONNode FetchDifficultyPackages(string url)
		{
			return Fetch(url);
		}

		public JSONNode FetchSegments(string url)
		{
			return Fetch(url);
		}

		public void SaveSaveMeTypesCache(JSONNode saveMeTypesJ, string url)
		{
			SaveMeTypeConfigCacheHandler.Save(saveMeTypesJ, url);
		}

		public void SaveDifficultyPackagesCache(JSONNode diffPacksJ, string url)
		{
			DifficultyPackageConfigCacheHandler.Save(diffPacksJ, url);
		}

		public void SaveSegmentsCache(JSONNode segmentsJ, string url)
		{
			SegmentConfigCacheHandler.Save(segmentsJ, url);
		}

		public void SaveLevelsCache(JSONNode levelsJ, string url)
		{
			LevelConfigCacheHandler.Save(levelsJ, url);
		}

		/// <summary>
		/// Blocks until the answer is in, so it is called from a worker thread. Any failure,
		/// including an answer that is not JSON, throws RestCallException.
		/// </summary>
		private static JSONNode Fetch(string url)
		{
			try
			{
				return JSONNode.Parse(Client.GetStringAsync(url).GetAwaiter().GetResult());
			}
			catch (System.Exception e)
			{
				throw new RestCallException("GET " + url + " failed: " + e.Message, e);
			}
		}

		/// <summary>
		/// A missing file gives null; a file that is not JSON is logged and gives null too, so
		/// that part is left empty.
		/// </summary>
		internal static JSONNode ReadJson(string path)
		{
			if (!File.Exists(path))
			{
				return null;
			}
			try
			{
				return JSONNode.Parse(File.ReadAllText(path));
			}
			catch (System.Exception e)
			{
				O7Log.ErrorT(Tag, e, "Cannot read {0}", path);
			}
			return null;
		}
	}

	/// <summary>
	/// One cached part in the persistent folder, kept with the URL it was downloaded from.
	/// </summary>
	public class HrleConfigCacheHandler
	{
		private readonly string FileName;

		/// <summary>
		/// The URL of the cached part; null until a cache was loaded or saved.
		/// </summary>
		public string Url { get; private set; }

		public HrleConfigCacheHandler(string fileName)
		{
			FileName = fileName;
		}

		public JSONNode Load()
		{
			JSONNode cacheJ = HrleConfigHandler.ReadJson(Path.Combine(Application.persistentDataPath, FileName));
			if (cacheJ == null)
			{
				return null;
			}
			Url = cacheJ["url"].Value;
			return cacheJ["data"];
		}

		public void Save(JSONNode dataJ, string url)
		{
			JSONClass cacheJ = new JSONClass();
			cacheJ["url"] = url;
			cacheJ["data"] = dataJ;
			File.WriteAllText(Path.Combine(Application.persistentDataPath, FileName), cacheJ.ToString());
			Url = url;
		}
	}
}
