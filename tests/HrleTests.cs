/*
 * Tests the Hrle config pipeline: loading bundled and cached config, downloading parts over HTTP,
 * caching them in the persistent folder, unmarshalling JSON with validation, and choosing a
 * level's difficulty package. The constructor starts an HttpListener on a free loopback port. A
 * background thread answers a fixed path table with 200, answers everything else with 404, and
 * counts each request in hits. Urls builds the {t, u} entries that DownloadConfig takes. Download
 * and RunFramesUntil pump Engine frames because the result callback only arrives through the frame
 * loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Renrebex.ColorSwitch.Hrle;
using Renrebex.ColorSwitch.Hrle.Data;
using SimpleJSON;
using UnityEngine;
using Xunit;

namespace Tests
{
	[Collection("Engine")]
	public class HrleTests : IDisposable
	{
		/// <summary>
		/// Save-me types that change default and add extra, one segment named all, and one level at
		/// world 0, stage 0, level 2 offering easy and hard.
		/// </summary>
		private const string SaveMes = "[{\"id\":\"default\",\"goodChance\":0.9},{\"id\":\"extra\",\"goodChance\":1}]";
		private const string Segments = "[{\"id\":\"all\"}]";
		private const string Levels = "[{\"world\":0,\"stage\":0,\"level\":2,\"segment\":\"all\",\"difficultyPackages\":[\"easy\",\"hard\"]}]";

		private readonly string persistent = Path.Combine(Path.GetTempPath(), "hrle-" + Guid.NewGuid());
		private readonly HttpListener listener = new HttpListener();
		private readonly string baseUrl;
		private int hits;

		public HrleTests()
		{
			Engine.Reset();
			Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", persistent);
			// Binding to port 0 yields a free port, which is released so HttpListener can take it.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
			probe.Stop();
			// bad.json is cut short so that parsing fails. Any other path gets a 404.
			Dictionary<string, string> files = new Dictionary<string, string>
			{
				{ "/saveme.json", SaveMes }, { "/segments.json", Segments }, { "/levels.json", Levels }, { "/bad.json", "[{\"id\":" }
			};
			listener.Prefixes.Add(baseUrl);
			listener.Start();
			// The thread is a background thread, so one blocked in GetContext doesn't keep the
			// test process alive.
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext ctx;
					// GetContext throws once Dispose closes the listener, and that ends the
					// thread.
					try { ctx = listener.GetContext(); } catch (Exception) { return; }
					// Interlocked, because this thread counts while the test thread reads the
					// total.
					Interlocked.Increment(ref hits);
					string body;
					ctx.Response.StatusCode = files.TryGetValue(ctx.Request.Url.AbsolutePath, out body) ? 200 : 404;
					// For a 404, body is null and the response is empty.
					byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body ?? "");
					ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
					ctx.Response.Close();
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			listener.Close();
			Engine.Reset();
			Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", null);
			if (Directory.Exists(persistent))
			{
				Directory.Delete(persistent, true);
			}
		}

		private static HrleWorker NewWorker()
		{
			HrleWorker worker = new HrleWorker();
			// Each worker gets its own handler, so a second worker sees only what the first one
			// left on disk.
			worker.ConfigHandler = new HrleConfigHandler();
			return worker;
		}

		private JSONNode Urls(params string[] kindAndPath)
		{
			JSONArray urls = new JSONArray();
			for (int i = 0; i < kindAndPath.Length; i += 2)
			{
				JSONClass url = new JSONClass();
				url["t"] = kindAndPath[i];
				// Full URLs pass through unchanged, which the closed-port case needs.
				url["u"] = kindAndPath[i + 1].StartsWith("http") ? kindAndPath[i + 1] : baseUrl + kindAndPath[i + 1];
				urls.Add(url);
			}
			return urls;
		}

		/// <summary>Downloads and runs frames until the callback came; returns what it got.</summary>
		private static HrleConfig Download(HrleWorker worker, JSONNode urls, HrleConfig current)
		{
			bool called = false;
			HrleConfig result = null;
			worker.DownloadConfig(urls, current, c => { called = true; result = c; });
			RunFramesUntil(() => called);
			return result;
		}

		private static void RunFramesUntil(Func<bool> done)
		{
			// Polls for at most 1000 frames with 5 ms sleeps between them, about five seconds,
			// which gives the listener thread time to answer. The final assert fails the test if
			// the callback never came.
			for (int i = 0; i < 1000 && !done(); i++)
			{
				Engine.RunFrame();
				Thread.Sleep(5);
			}
			Assert.True(done());
		}

		[Fact]
		public void LoadThenDownloadGivesNewConfigCachesAndLevels()
		{
			HrleWorker worker = NewWorker();
			HrleConfig config = worker.LoadConfig();
			// Without caches only the bundled config loads: two save-me types, easy using
			// generous, and no levels.
			Assert.Equal(new[] { "default", "generous" }, config.SaveMeTypes.Keys.OrderBy(k => k));
			Assert.Equal("generous", config.DifficultyPackages["easy"].SaveMeType.Id);
			Assert.Empty(config.Levels);

			JSONNode urls = Urls("CS_HRLE_SAVEME_TYPES", "saveme.json", "CS_HRLE_SEGMENTS", "segments.json",
				"CS_HRLE_SEGMENTS_LEVELS", "levels.json");
			HrleConfig newConfig = Download(worker, urls, config);
			Assert.Equal(0.9f, newConfig.SaveMeTypes["default"].GoodChance);
			Assert.Equal(new[] { "default", "extra", "generous" }, newConfig.SaveMeTypes.Keys.OrderBy(k => k));
			// Difficulty packages were not in the URL list, so the same dictionary instance
			// carries over, while default's chance changes, extra is added and generous is kept.
			Assert.Same(config.DifficultyPackages, newConfig.DifficultyPackages);
			Assert.Single(newConfig.Levels);

			// A restart reads the caches back, each with the URL it came from.
			HrleWorker restarted = NewWorker();
			HrleConfig reloaded = restarted.LoadConfig();
			Assert.Equal(baseUrl + "levels.json", restarted.ConfigHandler.LevelConfigCacheHandler.Url);
			Assert.Equal(baseUrl + "saveme.json", restarted.ConfigHandler.SaveMeTypeConfigCacheHandler.Url);
			// Each cache handler remembers its source URL. Difficulty packages were never
			// downloaded, so their URL is null.
			Assert.Null(restarted.ConfigHandler.DifficultyPackageConfigCacheHandler.Url);
			Assert.Equal(0.9f, reloaded.SaveMeTypes["default"].GoodChance);

			HrleEngine engine = new HrleEngine(reloaded, restarted.LoadUserSegmentationModel(), null);
			IEnumerable<string> chosen = Enumerable.Range(0, 40)
				.Select(i => engine.FindLevelWithPossibleRandomizedDifficulty(0, 0, 2).DifficultyPackage.Id).Distinct();
			// Forty draws for level 2 yield both offered packages. Level 3 has no entry and gives
			// null.
			Assert.Equal(new[] { "easy", "hard" }, chosen.OrderBy(k => k));
			Assert.Null(engine.FindLevelWithPossibleRandomizedDifficulty(0, 0, 3));

			// The same URLs again: nothing to fetch, null at once.
			int before = hits;
			HrleConfig got = reloaded;
			restarted.DownloadConfig(urls, reloaded, c => got = c);
			Assert.Null(got);
			// hits is unchanged, so no request reached the server.
			Assert.Equal(before, hits);
		}

		[Fact]
		public void CacheEntriesWinOverBundledOnes()
		{
			HrleConfigHandler handler = new HrleConfigHandler();
			handler.SaveSaveMeTypesCache(JSONNode.Parse(SaveMes), "u1");
			handler.SaveDifficultyPackagesCache(JSONNode.Parse("[{\"id\":\"easy\",\"goodChance\":1,\"saveMeType\":\"extra\"}]"), "u2");
			HrleConfig config = NewWorker().LoadConfig();
			// The cached save-me types set default to 0.9 and leave the bundled generous at 0.8.
			// The cached easy package, which points at the cached extra type, replaces the bundled
			// easy, while the bundled normal stays.
			Assert.Equal(0.9f, config.SaveMeTypes["default"].GoodChance);
			Assert.Equal(0.8f, config.SaveMeTypes["generous"].GoodChance);
			Assert.Equal("extra", config.DifficultyPackages["easy"].SaveMeType.Id);
			Assert.Equal(1f, config.DifficultyPackages["easy"].GoodChance);
			Assert.Equal("default", config.DifficultyPackages["normal"].SaveMeType.Id);
		}

		[Fact]
		public void SecondDownloadWhileOneRunsGetsNullAtOnce()
		{
			HrleWorker worker = NewWorker();
			HrleConfig config = worker.LoadConfig();
			bool firstCalled = false;
			worker.DownloadConfig(Urls("CS_HRLE_SEGMENTS", "segments.json"), config, c => firstCalled = true);
			HrleConfig second = config;
			worker.DownloadConfig(Urls("CS_HRLE_SAVEME_TYPES", "saveme.json"), config, c => second = c);
			// The second call passes null to its callback before it returns, while the first
			// download is still running.
			Assert.Null(second);
			// The result waits for the frame loop.
			Thread.Sleep(300);
			Assert.False(firstCalled);
			RunFramesUntil(() => firstCalled);
		}

		[Fact]
		public void FailedCacheWriteGivesNullAndLetsTheNextDownloadRun()
		{
			HrleWorker worker = NewWorker();
			HrleConfig config = worker.LoadConfig();
			// A folder where the segments cache goes makes its write fail.
			Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "hrle_segments.json"));
			// A failed write gives null and clears the running state, so the next download goes
			// ahead and succeeds.
			Assert.Null(Download(worker, Urls("CS_HRLE_SEGMENTS", "segments.json"), config));
			Assert.NotNull(Download(worker, Urls("CS_HRLE_SAVEME_TYPES", "saveme.json"), config));
		}

		/// <summary>
		/// The levels part fails three ways: a 404, truncated JSON, and a closed port. Although
		/// segments.json downloads, no hrle_ cache file is written.
		/// </summary>
		[Theory]
		[InlineData("missing.json")]
		[InlineData("bad.json")]
		[InlineData("http://127.0.0.1:1/saveme.json")]
		public void FailedDownloadGivesNullAndLeavesCaches(string url)
		{
			HrleWorker worker = NewWorker();
			HrleConfig config = worker.LoadConfig();
			Assert.Null(Download(worker, Urls("CS_HRLE_SEGMENTS", "segments.json", "CS_HRLE_SEGMENTS_LEVELS", url), config));
			Assert.False(Directory.EnumerateFiles(persistent, "hrle_*").Any());
		}

		[Fact]
		public void BrokenFileIsLoggedAndOtherPartsLoad()
		{
			new HrleConfigHandler().SaveSaveMeTypesCache(JSONNode.Parse(SaveMes), "u1");
			// The truncated difficulty-packages cache is logged by file name and skipped, so the
			// three bundled packages load while the valid save-me cache still applies.
			File.WriteAllText(Path.Combine(persistent, "hrle_difficulty_packages.json"), "[{\"id\":");
			TextWriter error = Console.Error;
			StringWriter log = new StringWriter();
			// Swapped inside try and restored in finally, so a failing assertion doesn't leave
			// Console.Error redirected.
			Console.SetError(log);
			try
			{
				HrleConfig config = NewWorker().LoadConfig();
				Assert.Equal(0.9f, config.SaveMeTypes["default"].GoodChance);
				Assert.Equal(3, config.DifficultyPackages.Count);
				Assert.Contains("hrle_difficulty_packages.json", log.ToString());
			}
			finally
			{
				Console.SetError(error);
			}
		}

		/// <summary>
		/// An unknown saveMeType gives KeyNotFoundException. A goodChance of 2, a missing id, a
		/// string entry and an object root each give FormatException.
		/// </summary>
		[Theory]
		[InlineData("[{\"id\":\"p\",\"goodChance\":0.5,\"saveMeType\":\"nope\"}]", typeof(KeyNotFoundException))]
		[InlineData("[{\"id\":\"p\",\"goodChance\":2,\"saveMeType\":\"default\"}]", typeof(FormatException))]
		[InlineData("[{\"goodChance\":0.5,\"saveMeType\":\"default\"}]", typeof(FormatException))]
		[InlineData("[\"p\"]", typeof(FormatException))]
		[InlineData("{\"id\":\"p\"}", typeof(FormatException))]
		public void MalformedOrUnknownPackageEntryThrows(string json, Type expected)
		{
			HrleUnmarshaller unmarshaller = new HrleUnmarshaller();
			Dictionary<string, HrleSaveMeType> saveMeTypes = unmarshaller.UnmarshalSaveMeTypes(JSONNode.Parse(SaveMes));
			Assert.Throws(expected, () => unmarshaller.UnmarshalDifficultyPackages(JSONNode.Parse(json), saveMeTypes));
		}

		/// <summary>
		/// An empty package list and a negative world give FormatException. An unknown segment
		/// "other" or package "q" gives KeyNotFoundException.
		/// </summary>
		[Theory]
		[InlineData("[{\"world\":0,\"stage\":0,\"level\":1,\"segment\":\"all\",\"difficultyPackages\":[]}]", typeof(FormatException))]
		[InlineData("[{\"world\":0,\"stage\":0,\"level\":1,\"segment\":\"other\",\"difficultyPackages\":[\"p\"]}]", typeof(KeyNotFoundException))]
		[InlineData("[{\"world\":0,\"stage\":0,\"level\":1,\"segment\":\"all\",\"difficultyPackages\":[\"q\"]}]", typeof(KeyNotFoundException))]
		[InlineData("[{\"world\":-1,\"stage\":0,\"level\":1,\"segment\":\"all\",\"difficultyPackages\":[\"p\"]}]", typeof(FormatException))]
		public void MalformedOrUnknownLevelEntryThrows(string json, Type expected)
		{
			HrleUnmarshaller unmarshaller = new HrleUnmarshaller();
			// These are the lookups the levels resolve against: package p and segment all.
			Dictionary<string, HrleDifficultyPackage> packages = unmarshaller.UnmarshalDifficultyPackages(
				JSONNode.Parse("[{\"id\":\"p\",\"goodChance\":0.5,\"saveMeType\":\"default\"}]"),
				unmarshaller.UnmarshalSaveMeTypes(JSONNode.Parse(SaveMes)));
			Dictionary<string, HrleSegment> segments = unmarshaller.UnmarshalSegments(JSONNode.Parse(Segments));
			Assert.Throws(expected, () => unmarshaller.UnmarshalLevels(JSONNode.Parse(json), segments, packages));
		}
	}
}
