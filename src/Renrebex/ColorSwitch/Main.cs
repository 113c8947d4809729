using Renrebex.Analytics;
using Renrebex.Analytics.BigQuery;
using Renrebex.Logic;
using Renrebex.Threading;
using Mideno.Common;
using Renrebex.ColorSwitch.Hrle;
using Renrebex.ColorSwitch.Hrle.Utility;
using Renrebex.ColorSwitch.Pool;
using Renrebex.ColorSwitch.Rewards;
using Renrebex.ColorSwitch.States.Scene;

namespace Renrebex.ColorSwitch {
	/// <summary>
	/// The game scene's root, woken first. On Awake it creates the game's services and loads the
	/// difficulty config, the levels and the saved level stats; once every component of the scene
	/// has started (the frame after Start) it enters the pre-game of the furthest level reached.
	/// </summary>
	public class Main : Manager<Main> {
		public CSUniverseData Universe = new CSUniverseData();
		public CSPoolManager Pools;

		public LevelManager LevelManager { get; private set; }
		public MainGameLogic MainGameLogic { get; private set; }
		public LevelStatsManager LevelStatsManager { get; private set; }
		public HrleEngine HrleEngine { get; private set; }
		public SaveMeHelper SaveMeHelper { get; private set; }
		public BigQueryTracker BqTracker { get; private set; }
		public Executor MainExecutor { get; private set; }
		public PurchaseHelper PurchaseHelper { get; private set; }

		protected override void Awake() {
			base.Awake();
			this.MainExecutor = new Executor();
			this.BqTracker = new BigQueryTracker(new AnalyticsUploader());
			HrleWorker hrleWorker = new HrleWorker();
			hrleWorker.ConfigHandler = new HrleConfigHandler();
			this.HrleEngine = new HrleEngine(hrleWorker.LoadConfig(), hrleWorker.LoadUserSegmentationModel(), this.BqTracker);
			this.SaveMeHelper = new SaveMeHelper(this.HrleEngine);
			// Newer parts from the channel's URLs replace the config on a later frame.
			hrleWorker.DownloadConfig(ChannelInfo.INSTANCE.hrleUrls, this.HrleEngine.Config, newConfig => {
				if (newConfig != null) {
					this.HrleEngine.Config = newConfig;
				}
			});
			this.MainGameLogic = new MainGameLogic(this.BqTracker);
			this.PurchaseHelper = new PurchaseHelper();

			this.LevelManager = new LevelManager(this.Universe, this.HrleEngine);
			this.LevelManager.LoadLevels();
			this.LevelStatsManager = new LevelStatsManager(this.HrleEngine);
			this.LevelStatsManager.Load();
		}

		private void Start() {
			this.MainExecutor.Post(() => Manager<SceneStateManager>.Instance.ChangeState<PreGameSceneStateController>(
					new PreGameSceneStateControllerData(this.LevelManager.CurrentLevel, false)));
		}
	}
}
