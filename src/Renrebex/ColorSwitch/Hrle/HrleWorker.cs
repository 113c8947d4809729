/*
 * Assembles the HRLE configuration (save-me types, difficulty packages, segments and levels) from
 * JSON supplied by ConfigHandler and refreshes it from downloads. LoadConfig must run first,
 * because it stores the bundled save-me types and difficulty packages that every later merge
 * starts from, and it overlays cached entries on them by key. DownloadConfig picks URLs that
 * differ from the cached ones and fetches them on a background worker. It then rebuilds only the
 * changed parts, saves those to the cache and hands the result back through an Executor. A null
 * result means nothing changed or the update failed, and IsDownloadInProgress allows one download
 * at a time.
 */
using System.Collections.Generic;
using Renrebex.ColorSwitch.Hrle.Data;
using Renrebex.Threading;
using Renrebex.Util;
using Renrebex.Web;
using SimpleJSON;

namespace Renrebex.ColorSwitch.Hrle
{
	public class HrleWorker
	{
		/// <summary>
		/// Log tag for the unmarshalling errors below.
		/// </summary>
		private const string Tag = "HrleHamster";

		private readonly HrleUnmarshaller Unmarshaller = new HrleUnmarshaller();

		/// <summary>
		/// Parsed from the bundle in LoadConfig. Cached and downloaded save-me types are merged
		/// onto this base.
		/// </summary>
		private Dictionary<string, HrleSaveMeType> BundledSaveMeTypes;

		private Dictionary<string, HrleDifficultyPackage> BundledDifficultyPackages;

		/// <summary>
		/// Set when a download starts and cleared in the posted callback. While it is set, further
		/// download requests get null at once.
		/// </summary>
		private bool IsDownloadInProgress;

		public HrleConfigHandler ConfigHandler { get; set; }

		public HrleWorker()
		{
		}

		/// <summary>
		/// Returns fixed values; nothing is loaded.
		/// </summary>
		public HrleSegmentationModel LoadUserSegmentationModel()
		{
			double? segmentHRfactorTargetStart = 0;
			double? segmentHRfactorTargetEnd = 2.334;
			double? segmentHRfactorTargetDuration = 1.4;

			return new HrleSegmentationModel(
				segmentHRfactorTargetStart,
				segmentHRfactorTargetEnd,
				segmentHRfactorTargetDuration);
		}

		public void SaveUserSegmentationModel(HrleSegmentationModel segmentationModel)
		{
		}

		/// <summary>
		/// Difficulty packages are read after save-me types because unmarshalling them takes the
		/// merged save-me type map. Levels come last because they refer to segments and packages.
		/// Segments and levels have no bundle and come only from the cache.
		/// </summary>
		public HrleConfig LoadConfig()
		{
			// SaveMe Types
			JSONNode saveMeTypesBundleJ = ConfigHandler.LoadSaveMeTypesBundle();
			BundledSaveMeTypes = PrepareSaveMeTypes(saveMeTypesBundleJ);

			JSONNode saveMeTypesCacheJ = ConfigHandler.LoadSaveMeTypesCache();
			Dictionary<string, HrleSaveMeType> cachedSaveMeTypes = PrepareSaveMeTypes(saveMeTypesCacheJ);
			Dictionary<string, HrleSaveMeType> saveMeTypes = UpdateSaveMeTypes(BundledSaveMeTypes, cachedSaveMeTypes);

			// Difficulty Packages
			JSONNode diffPacksBundleJ = ConfigHandler.LoadDifficultyPackagesBundle();
			BundledDifficultyPackages = PrepareDifficultyPackages(diffPacksBundleJ, saveMeTypes);

			JSONNode diffPacksCacheJ = ConfigHandler.LoadDifficultyPackagesCache();
			Dictionary<string, HrleDifficultyPackage> cachedDiffPacks = PrepareDifficultyPackages(diffPacksCacheJ, saveMeTypes);
			Dictionary<string, HrleDifficultyPackage> diffPacks = UpdateDifficultyPackages(BundledDifficultyPackages, cachedDiffPacks);

			// Segments
			JSONNode segmentsCacheJ = ConfigHandler.LoadSegmentsCache();
			Dictionary<string, HrleSegment> segments = PrepareSegments(segmentsCacheJ);

			// Levels
			JSONNode levelsCacheJ = ConfigHandler.LoadLevelsCache();
			List<HrleLevel> levels = PrepareLevels(levelsCacheJ, segments, diffPacks);

			return new HrleConfig(
				saveMeTypes,
				diffPacks,
				segments,
				levels);
		}

		/// <summary>
		/// Each entry of urlsJ carries a kind in "t" and a URL in "u". A URL is taken only if it
		/// has text and differs from its cache handler's Url, and if several entries name the same
		/// kind, the last usable one wins. For example, a list with a new difficulty-packages URL
		/// and an unchanged segments URL downloads only the packages.
		/// </summary>
		public void DownloadConfig(JSONNode urlsJ, HrleConfig currentConfig, System.Action<HrleConfig> callback)
		{
			string saveMeTypesUrl = null;
			string diffPacksUrl = null;
			string segmentsUrl = null;
			string levelsUrl = null;

			for (int i = 0; i < urlsJ.Count; i++)
			{
				var url = urlsJ[i];
				if (url["t"].Value == "CS_HRLE_SAVEME_TYPES")
				{
					string urlValue = url["u"].Value;
					if (!StringUtils.HasText(urlValue))
					{
						continue;
					}
					if (urlValue == ConfigHandler.SaveMeTypeConfigCacheHandler.Url)
					{
						continue;
					}
					saveMeTypesUrl = urlValue;
				}
				else if (url["t"].Value == "CS_HRLE_DIFFICULTY_PACKAGES")
				{
					string urlValue = url["u"].Value;
					if (!StringUtils.HasText(urlValue))
					{
						continue;
					}
					if (urlValue == ConfigHandler.DifficultyPackageConfigCacheHandler.Url)
					{
						continue;
					}
					diffPacksUrl = urlValue;
				}
				else if (url["t"].Value == "CS_HRLE_SEGMENTS")
				{
					string urlValue = url["u"].Value;
					if (!StringUtils.HasText(urlValue))
					{
						continue;
					}
					if (urlValue == ConfigHandler.SegmentConfigCacheHandler.Url)
					{
						continue;
					}
					segmentsUrl = urlValue;
				}
				else if (url["t"].Value == "CS_HRLE_SEGMENTS_LEVELS")
				{
					string urlValue = url["u"].Value;
					if (!StringUtils.HasText(urlValue))
					{
						continue;
					}
					if (urlValue == ConfigHandler.LevelConfigCacheHandler.Url)
					{
						continue;
					}
					levelsUrl = urlValue;
				}
			}

			// When nothing needs downloading, the callback runs synchronously with null.
			if (saveMeTypesUrl == null && diffPacksUrl == null && segmentsUrl == null && levelsUrl == null)
			{
				callback(null);
				return;
			}

			DownloadConfigAsync(
				saveMeTypesUrl,
				diffPacksUrl,
				segmentsUrl,
				levelsUrl,
				currentConfig,
				callback);
		}

		private void DownloadConfigAsync(
			string saveMeTypesUrl,
			string diffPacksUrl,
			string segmentsUrl,
			string levelsUrl,
			HrleConfig currentConfig,
			System.Action<HrleConfig> callback)
		{
			// A request that arrives while another is running gets null straight away instead of
			// being queued.
			if (IsDownloadInProgress)
			{
				callback(null);
				return;
			}

			IsDownloadInProgress = true;
			// Created before the worker starts; the flag reset and the callback are posted through
			// it.
			Executor main = new Executor();
			SimpleWorker.RunAsync(() =>
			{
				HrleConfig config = null;
				try
				{
					config = UpdateConfig(
						saveMeTypesUrl,
						diffPacksUrl,
						segmentsUrl,
						levelsUrl,
						currentConfig);
				}
				finally
				{
					// Also after a failed fetch or cache write, so later downloads are not refused.
					main.Post(() =>
					{
						IsDownloadInProgress = false;
						callback(config);
					});
				}
			});
		}

		private HrleConfig UpdateConfig(
			string saveMeTypesUrl,
			string diffPacksUrl,
			string segmentsUrl,
			string levelsUrl,
			HrleConfig currentConfig)
		{
			JSONNode saveMeTypesJ = null;
			JSONNode diffPacksJ = null;
			JSONNode segmentsJ = null;
			JSONNode levelsJ = null;
			// A RestCallException on any fetch abandons the whole update, including parts already
			// fetched.
			try
			{
				if (saveMeTypesUrl != null)
				{
					saveMeTypesJ = ConfigHandler.FetchSaveMeTypes(saveMeTypesUrl);
				}
				if (diffPacksUrl != null)
				{
					diffPacksJ = ConfigHandler.FetchDifficultyPackages(diffPacksUrl);
				}
				if (segmentsUrl != null)
				{
					segmentsJ = ConfigHandler.FetchSegments(segmentsUrl);
				}
				if (levelsUrl != null)
				{
					levelsJ = ConfigHandler.FetchSegments(levelsUrl);
				}
			}
			catch (RestCallException)
			{
				return null;
			}

			HrleConfig newConfig;
			try
			{
				newConfig = ReadConfig(
					currentConfig,
					saveMeTypesJ,
					diffPacksJ,
					segmentsJ,
					levelsJ);
			}
			catch (System.Exception e)
			{
				O7Log.ErrorT(Tag, e, "Cannot unmarshal downloaded config");
				return null;
			}

			// Only parts whose reference changed are cached. This works because ReadConfig keeps
			// the old object for any part it did not replace, and each part is saved together with
			// the URL it came from.
			if (newConfig != null)
			{
				if (newConfig.SaveMeTypes != currentConfig.SaveMeTypes)
				{
					ConfigHandler.SaveSaveMeTypesCache(saveMeTypesJ, saveMeTypesUrl);
				}
				if (newConfig.DifficultyPackages != currentConfig.DifficultyPackages)
				{
					ConfigHandler.SaveDifficultyPackagesCache(diffPacksJ, diffPacksUrl);
				}
				if (newConfig.Segments != currentConfig.Segments)
				{
					ConfigHandler.SaveSegmentsCache(segmentsJ, segmentsUrl);
				}
				if (newConfig.Levels != currentConfig.Levels)
				{
					ConfigHandler.SaveLevelsCache(levelsJ, levelsUrl);
				}
			}
			return newConfig;
		}

		/// <summary>
		/// Each part keeps oldConfig's object unless fresh JSON was given. Downloaded save-me types
		/// and packages are merged onto the bundled maps, not the current ones, so entries that
		/// existed only in the earlier cache are dropped. Packages are built against the possibly
		/// new save-me types, and levels against the possibly new segments and packages.
		/// </summary>
		private HrleConfig ReadConfig(
			HrleConfig oldConfig, 
			JSONNode saveMeTypesJ,
			JSONNode diffPacksJ,
			JSONNode segmentsJ,
			JSONNode levelsJ)
		{
			Dictionary<string, HrleSaveMeType> saveMeTypes = oldConfig.SaveMeTypes;
			if (saveMeTypesJ != null)
			{
				Dictionary<string, HrleSaveMeType> newSaveMeTypes = Unmarshaller.UnmarshalSaveMeTypes(saveMeTypesJ);
				saveMeTypes = UpdateSaveMeTypes(BundledSaveMeTypes, newSaveMeTypes);
			}

			Dictionary<string, HrleDifficultyPackage> diffPacks = oldConfig.DifficultyPackages;
			if (diffPacksJ != null)
			{
				Dictionary<string, HrleDifficultyPackage> newDiffPacks = Unmarshaller.UnmarshalDifficultyPackages(diffPacksJ, saveMeTypes);
				diffPacks = UpdateDifficultyPackages(BundledDifficultyPackages, newDiffPacks);
			}

			Dictionary<string, HrleSegment> segments = oldConfig.Segments;
			if (segmentsJ != null)
			{
				segments = Unmarshaller.UnmarshalSegments(segmentsJ);
			}

			List<HrleLevel> levels = oldConfig.Levels;
			if (levelsJ != null)
			{
				levels = Unmarshaller.UnmarshalLevels(levelsJ, segments, diffPacks);
			}

			// Reference comparison: any part rebuilt from JSON counts as changed, even if its
			// content is the same.
			if (saveMeTypes == oldConfig.SaveMeTypes
				&& diffPacks == oldConfig.DifficultyPackages
				&& segments == oldConfig.Segments
				&& levels == oldConfig.Levels)
			{
				// No updates at all
				return null;
			}

			return new HrleConfig(
				saveMeTypes,
				diffPacks,
				segments,
				levels);
		}

		/// <summary>
		/// Copies the base first so the bundled map itself is never changed, then lets new entries
		/// replace base entries by key. Bundled {a: A1, b: B1} with new {b: B2, c: C2} gives {a:
		/// A1, b: B2, c: C2}, and an empty new map gives a plain copy.
		/// </summary>
		private Dictionary<string, HrleSaveMeType> UpdateSaveMeTypes(
			Dictionary<string, HrleSaveMeType> saveMeTypes,
			Dictionary<string, HrleSaveMeType> newSaveMeTypes)
		{
			saveMeTypes = new Dictionary<string, HrleSaveMeType>(saveMeTypes);
			if (CollectionUtils.IsEmpty(newSaveMeTypes))
			{
				return saveMeTypes;
			}

			foreach(KeyValuePair<string, HrleSaveMeType> entry in newSaveMeTypes)
			{
				saveMeTypes[entry.Key] = entry.Value;
			}
			return saveMeTypes;
		}

		/// <summary>
		/// Same merge as UpdateSaveMeTypes, applied to difficulty packages.
		/// </summary>
		private Dictionary<string, HrleDifficultyPackage> UpdateDifficultyPackages(
			Dictionary<string, HrleDifficultyPackage> difficultyPackages,
			Dictionary<string, HrleDifficultyPackage> newDifficultyPackages)
		{
			difficultyPackages = new Dictionary<string, HrleDifficultyPackage>(difficultyPackages);
			if (CollectionUtils.IsEmpty(newDifficultyPackages))
			{
				return difficultyPackages;
			}

			foreach (KeyValuePair<string, HrleDifficultyPackage> entry in newDifficultyPackages)
			{
				difficultyPackages[entry.Key] = entry.Value;
			}
			return difficultyPackages;
		}

		/// <summary>
		/// Any unmarshalling exception is logged with the JSON text and turned into a null result.
		/// The three methods below follow the same pattern.
		/// </summary>
		private Dictionary<string, HrleSaveMeType> PrepareSaveMeTypes(JSONNode saveMeTypesJ)
		{
			try
			{
				return Unmarshaller.UnmarshalSaveMeTypes(saveMeTypesJ);
			}
			catch(System.Exception e)
			{
				O7Log.ErrorT(Tag, e, "Cannot unmarshal save-me type: {0}", saveMeTypesJ.ToString());
			}
			return null;
		}

		private Dictionary<string, HrleDifficultyPackage> PrepareDifficultyPackages(JSONNode diffPackagesJ, Dictionary<string, HrleSaveMeType> saveMeTypes)
		{
			try
			{
				return Unmarshaller.UnmarshalDifficultyPackages(diffPackagesJ, saveMeTypes);
			}
			catch (System.Exception e)
			{
				O7Log.ErrorT(Tag, e, "Cannot unmarshal difficulty packages: {0}", diffPackagesJ.ToString());
			}
			return null;
		}

		private Dictionary<string, HrleSegment> PrepareSegments(JSONNode segmentsJ)
		{
			try
			{
				return Unmarshaller.UnmarshalSegments(segmentsJ);
			}
			catch (System.Exception e)
			{
				O7Log.ErrorT(Tag, e, "Cannot unmarshal segments: {0}", segmentsJ.ToString());
			}
			return null;
		}

		private List<HrleLevel> PrepareLevels(
			JSONNode levelsJ,
			Dictionary<string, HrleSegment> segments,
			Dictionary<string, HrleDifficultyPackage> diffPackages)
		{
			try
			{
				return Unmarshaller.UnmarshalLevels(levelsJ, segments, diffPackages);
			}
			catch (System.Exception e)
			{
				O7Log.ErrorT(Tag, e, "Cannot unmarshal levels: {0}", levelsJ.ToString());
			}
			return null;
		}
	}
}
