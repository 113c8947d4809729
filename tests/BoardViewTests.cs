using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Raven2dColorSwitch;
using Renrebex.Audio;
using Renrebex.ColorSwitch;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.GameLogic.Block.Controllers;
using Renrebex.ColorSwitch.GameLogic.Block.Data;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.Pool.PoolInfos;
using Renrebex.ColorSwitch.States.Scene;
using Renrebex.ColorSwitch.Tutorial;
using Renrebex.Logic;
using Renrebex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Scene 1 (blank art, one prefab for every sequence) with level 1 started; an engine exception fails the test.
    /// </summary>
    [Collection("Engine")]
    public class BoardViewTests : IDisposable
    {
        private readonly StringWriter Errors = new StringWriter();
        private readonly TextWriter ConsoleError = Console.Error;
        private readonly string Persistent = Path.Combine(Path.GetTempPath(), "view-" + Guid.NewGuid().ToString("N"));

        public BoardViewTests() {
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Persistent);
            Console.SetError(Errors);
            Engine.Reset();
            GameManager.Instance = null;
            Engine.RegisterScene(1, BuildScene);
            SceneManager.LoadScene(1);
            Engine.RunFrames(2);
            ((Button)Get(UnityEngine.Object.FindObjectOfType<PreGameSceneStateController>(), "StartButton")).onClick.Invoke();
            Engine.RunFrames(120);
        }

        public void Dispose() {
            Console.SetError(ConsoleError);
            Engine.Reset();
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", null);
            if (Directory.Exists(Persistent)) Directory.Delete(Persistent, true);
            Assert.DoesNotContain("Exception", Errors.ToString());
        }

        private static T Set<T>(T target, params object[] fields) {
            for (var i = 0; i < fields.Length; i += 2) Field(target, (string)fields[i]).SetValue(target, fields[i + 1]);
            return target;
        }

        private static FieldInfo Field(object target, string name) {
            FieldInfo field = null;
            for (var type = target.GetType(); field == null; type = type.BaseType)
                field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field;
        }

        private static object Get(object target, string name) { return Field(target, name).GetValue(target); }

        private static string TextOf(object owner, string field) {
            var value = Get(owner, field);
            return value is Localizer ? ((Localizer)value).GetText().text : ((Text)value).text;
        }

        private static GameObject Go(string name, GameObject parent = null) {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>
        /// Fills every unset serialized GameObject, Transform and component field of the game's
        /// types with a child object named after the field (a Localizer gets its Text), as the
        /// scene file's references would.
        /// </summary>
        private static T Wire<T>(T component) where T : Component {
            for (var type = component.GetType(); type.Assembly == typeof(Main).Assembly; type = type.BaseType) {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    var kind = field.FieldType;
                    if (!(field.IsPublic || field.IsDefined(typeof(SerializeField), false)) || field.IsNotSerialized || field.GetValue(component) != null
                        || !(kind == typeof(GameObject) || typeof(Component).IsAssignableFrom(kind) && !kind.IsAbstract)) continue;
                    var go = Go(field.Name, component.gameObject);
                    if (kind == typeof(Localizer)) go.AddComponent<Text>();
                    field.SetValue(component, kind == typeof(GameObject) ? go : kind == typeof(Transform) ? go.transform : (object)Wire(go.AddComponent(kind)));
                }
            }
            return component;
        }

        private static BlockPoolInfo Block<T>(BlockType type) where T : MoveableBlockController {
            var root = Go(type + "Block");
            var block = Wire(Set(root.AddComponent<T>(), "Type", type, "ParticleSystemList", new ParticleSystem[0]));
            Engine.RegisterPrefab(type + "Block", root);
            return new BlockPoolInfo { BlockType = type, Prefab = block };
        }

        private void BuildScene() {
            var holder = Wire(Go("Sequence").AddComponent<RavenSequenceHolder>());
            Engine.RegisterPrefab("Sequence", holder.gameObject);
            var sequences = new List<SequencePoolInfo>();
            foreach (SequenceType type in Enum.GetValues(typeof(SequenceType))) sequences.Add(new SequencePoolInfo { SequenceType = type, Prefab = holder });

            var main = Go("Main");
            Set(Wire(main.AddComponent<Main>()).Pools, "SequencePoolInfos", sequences,
                "BlockPoolInfos", new List<BlockPoolInfo> { Block<ColorBlockController>(BlockType.Color), Block<MoveableBlockController>(BlockType.Invisible) });
            main.AddComponent<MessageEventManager>();
            main.AddComponent<AudioEventManager>();
            Wire(main.AddComponent<TutorialManager>());
            var states = Go("States");
            states.AddComponent<SceneStateManager>();
            Set(Wire(states.AddComponent<PreGameSceneStateController>()), "BoosterButtons", new[] { Go("B0", states).AddComponent<Button>(), Go("B1", states).AddComponent<Button>(),
                Go("B2", states).AddComponent<Button>() }, "BoosterTexts", new[] { Go("T0", states).AddComponent<Text>(), Go("T1", states).AddComponent<Text>(), Go("T2", states).AddComponent<Text>() });
            Wire(states.AddComponent<GameSceneStateController>());

            var board = Wire(Set(Go("Board").AddComponent<BoardController>(), "Universe", main.GetComponent<Main>().Universe, "BoardMeshMaterial", new Material((Shader)null)));
            Engine.RegisterPrefab("Board", board.gameObject);
            var game = Wire(Set(Go("Game").AddComponent<GameManager>(), "BoardPrefab", board));
            var ui = game.GameUiController;
            Set(game, "GameUi", ui.gameObject);
            ((GameObject)Get(Get(ui.BottomPanelController, "PowerBarUiController"), "InfoPopup")).SetActive(false);
            Set(ui.HoverBlockController, "BucketCollider", Go("Bucket", ui.gameObject).AddComponent<BoxCollider>());
            Set(ui.BottomPanelController.BombPowerUp, "PowerUpType", PowerUpType.BlockRemover);
            Set(ui.BottomPanelController.ColorRemoverPowerUp, "PowerUpType", PowerUpType.ColorRemover);
        }

        [Fact]
        public void TheGoalsPanelShowsGameModeUiDataThroughItsGoalControllers() {
            var top = GameUiController.Instance.TopPanelController;
            var modes = top.GameModeUIController;
            var goal1 = Get(modes, "GameModeGoal1");
            var goal2 = Get(modes, "GameModeGoal2");
            Assert.Equal("Goal", TextOf(modes, "GoalModeTxt"));
            Assert.Equal("Level 1", TextOf(top, "LevelTxt"));
            var data = modes.GameModeUiData;
            data.UpdateGameMode(GoalType.CollectAll, GoalType.Star1);
            data.SetGoalValue(GoalType.CollectAll, 12);
            data.SetGoalValue(GoalType.Star1, 1500);
            data.UpdateReset(true);
            Engine.RunFrame();
            Assert.Equal("Goals", TextOf(modes, "GoalModeTxt"));
            Assert.Equal("12", TextOf(goal1, "GoalShort"));
            Assert.Equal("Clear <color=#fffc18>12</color> blocks", TextOf(goal1, "GoalDescription"));
            Assert.Equal("1\u200A500", TextOf(goal2, "GoalShort"));
            Assert.False(((Component)Get(goal1, "GoalProgressBar")).gameObject.activeSelf);
            Assert.True(((Component)Get(goal2, "GoalProgressBar")).gameObject.activeSelf);

            data.UpdateGoalValue(GoalType.CollectAll, 9);
            data.UpdateGoal2Achieved(GoalStatus.Achieved);
            Engine.RunFrame();
            Assert.Equal("11", TextOf(goal1, "GoalShort"));
            Assert.Equal("GoalReachedIcon_UI_TEX", ((AtlasImage)Get(goal2, "GoalAchievedImage")).SpriteName);
            Assert.Null(((AtlasImage)Get(goal1, "GoalAchievedImage")).SpriteName);
        }

        [Fact]
        public void TheBottomPanelShowsBottomPanelDataAndThePowerUpHint() {
            var panel = GameUiController.Instance.BottomPanelController;
            var progress = Get(Get(panel, "PowerBarUiController"), "ProgressBar");
            Assert.Equal("[Y]", TextOf(panel.BucketController.BlockCurrent, "Label"));
            Assert.Equal("1", TextOf(panel.BombPowerUp, "UsesTxt"));
            panel.UpdatePowerBarProgress(PowerUpType.Rainbow, 4, 10);
            panel.UpdateBucketBlock(new BucketData(new GameBlockData(BlockType.Color, null, 0, 0, ColorType.Blue)));
            panel.UpdateView();
            Engine.RunFrame();
            Assert.Equal("4/10", TextOf(progress, "ValueTxt"));
            Assert.Equal("[B]", TextOf(panel.BucketController.BlockCurrent, "Label"));

            var button = (Transform)Get(panel, "BtnColorRemoverPowerUp");
            ((Button)Get(panel.ColorRemoverPowerUp, "Button")).onClick.Invoke();
            Assert.Equal("Tap a block to remove every block of its colour", TextOf(panel, "PowerupHintTxt"));
            Assert.Equal(Get(panel, "BtnColorRemoverContainer"), button.parent);
            Assert.False(GameUiController.Instance.HoverBlockController.IsHoverEnabled);
            Assert.Equal(PowerUpType.ColorRemover, GameManager.Instance.PowerUpManager.GetActivatedPowerUp());
            ((Button)Get(panel.ColorRemoverPowerUp, "Button")).onClick.Invoke();
            Assert.True(GameUiController.Instance.HoverBlockController.IsHoverEnabled);
            Assert.Equal(Get(panel, "BtnColorRemoverOriginalContainer"), button.parent);
        }

        [Fact]
        public void APlacementsEventsEmptyTheQueueAndLeaveTheViewLikeTheLogic() {
            var game = GameManager.Instance;
            GamePlayRandom.Init(3);
            var world = game.Board.transform.TransformPoint(game.Board.TilePosition(1, 2, true));
            var camera = game.GameCamera;
            world -= camera.transform.position;
            var touch = new PointerEventData(null) { position = new Vector2((world.x / (camera.orthographicSize * camera.aspect) + 1) * Screen.width / 2,
                (world.y / camera.orthographicSize + 1) * Screen.height / 2) };
            GameUiController.Instance.OnPointerDown(touch);
            GameUiController.Instance.OnPointerUp(touch);
            Assert.True(game.Board.AnimationInProgress);
            Assert.Equal("19", TextOf(GameUiController.Instance.TopPanelController, "MovesTxt"));
            // Blank sequences end a frame after the last event: checked once none is left on the board.
            for (var frame = 0; frame < 600 && (game.Board.AnimationInProgress || game.Board.GetComponentsInChildren<RavenSequenceHolder>().Length > 0); frame++) {
                Engine.RunFrame();
            }

            Assert.False(game.Board.AnimationInProgress);
            Assert.IsType<GameSceneStateController>(Manager<SceneStateManager>.Instance.GetActiveStateBehaviour(0));
            Assert.NotEqual("0", TextOf(GameUiController.Instance.TopPanelController, "ScoreTxt"));
            var logic = (GameBlockData[,])typeof(CoreBoardLogic).GetField("Blocks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game.BoardLogic);
            var views = game.Board.GetAllBlockControllers();
            var shown = 0;
            for (var row = 0; row < logic.GetLength(0); row++) {
                for (var column = 0; column < logic.GetLength(1); column++) {
                    var view = views[row][column][(int)BoardLayer.Board];
                    Assert.Equal(logic[row, column] == null, view == null);
                    if (view == null) continue;
                    shown++;
                    Assert.Equal(new PositionIndex(row, column), view.LastPositionIndex);
                    Assert.Equal(logic[row, column].ColorType, view.Data.ColorType);
                    Assert.True((view.transform.position - game.Board.TilePosition(row, column, false)).magnitude < 1e-4f);
                }
            }
            Assert.Equal(shown, game.Board.GetComponentsInChildren<AbstractBlockController>().Length);
        }
    }
}
