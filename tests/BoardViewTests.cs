using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Bradalia.Raven;
using Raven2dColorSwitch;
using Renrebex.Audio;
using Renrebex.ColorSwitch;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.GameLogic.Block;
using Renrebex.ColorSwitch.GameLogic.Block.Controllers;
using Renrebex.ColorSwitch.GameLogic.Block.Data;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.GameLogic.Board.HintSystem;
using Renrebex.ColorSwitch.GameLogic.Effects;
using Renrebex.ColorSwitch.Pool;
using Renrebex.ColorSwitch.Pool.PoolInfos;
using Renrebex.ColorSwitch.States.Scene;
using Renrebex.ColorSwitch.Tutorial;
using Renrebex.ColorSwitch.UI;
using Renrebex.ColorSwitch.UI.Controller.Boosters;
using Renrebex.Logic;
using Renrebex.Sequencer;
using Renrebex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Scene 1 as its scene file makes it (blank art, one prefab for every sequence), with level 1
    /// started; engine exceptions fail the test.
    /// </summary>
    [Collection("Engine")]
    public class BoardViewTests : IDisposable
    {
        private readonly StringWriter Errors = new StringWriter();
        private readonly TextWriter ConsoleError = Console.Error;
        private GameObject Top, Bottom;

        public BoardViewTests() {
            Console.SetError(Errors);
            Engine.Reset();
            GameManager.Instance = null;
            Engine.RegisterScene(1, BuildScene);
            SceneManager.LoadScene(1);
            Engine.RunFrame();
            Find<Button>("States/Start").onClick.Invoke();
            Engine.RunFrames(120);
        }

        public void Dispose() {
            Console.SetError(ConsoleError);
            Engine.Reset();
        }

        private static T Set<T>(T target, params object[] fields) {
            for (var i = 0; i < fields.Length; i += 2) {
                FieldInfo field = null;
                for (var type = target.GetType(); field == null; type = type.BaseType)
                    field = type.GetField((string)fields[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                field.SetValue(target, fields[i + 1]);
            }
            return target;
        }

        private static GameObject Go(string name, GameObject parent = null, bool active = true) {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent.transform, false);
            go.SetActive(active);
            return go;
        }

        private static T Add<T>(GameObject parent, string name, params object[] fields) where T : Component {
            return Set(Go(name, parent).AddComponent<T>(), fields);
        }

        private static Localizer Loc(GameObject parent, string name) {
            var go = Go(name, parent);
            go.AddComponent<Text>();
            return go.AddComponent<Localizer>();
        }

        private static RavenSequence Seq(GameObject parent) { return Add<RavenSequence>(parent, "Seq"); }

        private static T Find<T>(string path) where T : Component {
            var slash = path.IndexOf('/');
            return GameObject.Find(path.Substring(0, slash)).transform.Find(path.Substring(slash + 1)).GetComponent<T>();
        }

        private static BlockPoolInfo Block<T>(BlockType type) where T : MoveableBlockController {
            var root = Go(type + "Block");
            var holder = Go("GraphicsHolder", root);
            var block = Set(root.AddComponent<T>(), "Type", type, "GraphicsHolder", holder, "ParticleSystemList", new ParticleSystem[0],
                "BlockRenderer", Add<BlockRenderer>(holder, "gpBlock"), "GlowBlockRenderer", Add<BlockRenderer>(holder, "gpGlow"));
            if (block is ColorBlockController) {
                var pin = Go("Pin", root);
                Set(block, "Pin", Set(pin.AddComponent<PinController>(), "IdleSequence", pin.AddComponent<RavenSequence>()), "Box", Go("Box", root));
            }
            Engine.RegisterPrefab(type + "Block", root);
            return new BlockPoolInfo { BlockType = type, Prefab = block };
        }

        private void BuildScene() {
            var sequence = Go("Sequence");
            var holder = Set(sequence.AddComponent<RavenSequenceHolder>(), "Sequence", sequence.AddComponent<RavenSequence>());
            Engine.RegisterPrefab("Sequence", sequence);
            var sequences = new List<SequencePoolInfo>();
            foreach (SequenceType type in Enum.GetValues(typeof(SequenceType))) sequences.Add(new SequencePoolInfo { SequenceType = type, Prefab = holder });
            var effect = Go("ScoreEffect");
            var scoreEffect = Set(effect.AddComponent<BoardScoreEffect>(), "Label", effect.AddComponent<Text>());
            Engine.RegisterPrefab("ScoreEffect", effect);

            var main = Go("Main");
            var pools = Set(main.AddComponent<CSPoolManager>(), "SequencePoolInfos", sequences, "BoardScoreEffectPrefab", scoreEffect,
                "BlockPoolInfos", new List<BlockPoolInfo> { Block<ColorBlockController>(BlockType.Color), Block<MoveableBlockController>(BlockType.Invisible) });
            var universe = Set(main.AddComponent<Main>(), "Pools", pools).Universe;
            main.AddComponent<MessageEventManager>();
            main.AddComponent<AudioEventManager>();
            Set(main.AddComponent<TutorialManager>(), "TutorialPanel", Go("Tutorial", main));
            var states = Go("States");
            states.AddComponent<SceneStateManager>();
            Set(states.AddComponent<PreGameSceneStateController>(), "InfoText", Add<Text>(states, "Info"), "StartButton", Add<Button>(states, "Start"),
                "BoosterButtons", new[] { Add<Button>(states, "B0"), Add<Button>(states, "B1"), Add<Button>(states, "B2") },
                "BoosterTexts", new[] { Add<Text>(states, "T0"), Add<Text>(states, "T1"), Add<Text>(states, "T2") });
            Set(states.AddComponent<GameSceneStateController>(), "QuitButton", Add<Button>(states, "Quit"));
            var camera = Add<Camera>(null, "Camera");

            var board = Go("Board");
            Set(board.AddComponent<BoardController>(), "Universe", universe, "BoardMeshController", Add<SquareBoardMeshController>(board, "BoardMesh"),
                "GlassMeshController", Add<SquareBoardMeshController>(board, "GlassMesh"), "BoardMeshMaterial", new Material((Shader)null),
                "GlassShineSequence", Seq(board), "GlassTapAudioEvent", Add<AudioEventObject>(board, "GlassTap"));
            Engine.RegisterPrefab("Board", board);

            var game = Go("Game");
            var hud = Go("GameUi", game);
            Top = Go("Top", hud);
            Func<string, GoalUiController> goal = name => {
                var g = Go(name, Top);
                return Set(g.AddComponent<GoalUiController>(), "GoalIconImg", Add<Image>(g, "Icon"), "GoalShort", Loc(g, "Short"), "GoalDescription", Loc(g, "Desc"),
                    "GoalAchievedImage", Add<AtlasImage>(g, "Mark"), "GoalAchievedSequence", Seq(g), "GoalFailedSequence", Seq(g), "GoalProgressSequence", Seq(g),
                    "GoalProgressBar", Add<CSProgressBarController>(g, "Bar", "FillImage", Add<Image>(g, "Fill")));
            };
            var modes = Set(Top.AddComponent<GameModeUIController>(), "GoalModeTxt", Loc(Top, "Header"), "GameModeGoal1", goal("Goal1"), "GameModeGoal2", goal("Goal2"),
                "Goal1LayoutElement", Add<LayoutElement>(Top, "L1"), "Goal2LayoutElement", Add<LayoutElement>(Top, "L2"),
                "GameModeIconLayout1", Add<LayoutElement>(Top, "I1"), "GameModeIconLayout2", Add<LayoutElement>(Top, "I2"));
            Set(Top.AddComponent<TopPanelController>(), "GameModeUIController", modes, "LevelTxt", Loc(Top, "Level"), "MovesTxt", Add<Text>(Top, "Moves"), "ScoreTxt", Add<Text>(Top, "Score"));

            Bottom = Go("Bottom", hud);
            Func<string, PowerUpType, PowerupController> powerUp = (name, type) => {
                var p = Go(name, Bottom);
                return Set(p.AddComponent<PowerupController>(), "PowerUpType", type, "Button", p.AddComponent<Button>(), "UsesTxt", Add<Text>(p, "Uses"));
            };
            var bomb = powerUp("Bomb", PowerUpType.BlockRemover);
            var remover = powerUp("ColorRemover", PowerUpType.ColorRemover);
            var bar = Go("PowerBar", Bottom);
            var powerBar = Set(bar.AddComponent<PowerBarUiController>(), "InfoButton", bar.AddComponent<Button>(), "InfoPopup", Go("Info", bar, false),
                "ProgressBar", Add<CSProgressBarController>(bar, "Progress", "FillImage", Add<Image>(bar, "Fill"), "ValueTxt", Add<Text>(bar, "Value")));
            var bucket = Go("Bucket", Bottom);
            var bucketController = Set(bucket.AddComponent<BucketController>(), "BlockCurrent", Add<BlockRenderer>(bucket, "Current", "Label", Add<Text>(bucket, "Next")),
                "BlockPrevious", Add<BlockRenderer>(bucket, "Previous"), "MorphInSequence", Seq(bucket), "MorphOutSequence", Seq(bucket),
                "BucketHintSequence", Seq(bucket), "CanvasGroup", bucket.AddComponent<CanvasGroup>());
            var hint = Go("Hint", Bottom);
            var bottom = Set(Bottom.AddComponent<BottomPanelController>(), "ButtonMenu", Go("Menu", Bottom), "CanvasGroup", Bottom.AddComponent<CanvasGroup>(),
                "ColorRemoverPowerUp", remover, "BombPowerUp", bomb, "PowerBarUiController", powerBar, "BucketController", bucketController,
                "HideBucketVerticalSequence", Add<SequencerSequence>(Bottom, "Hide"), "ShowBucketVerticalSequence", Add<SequencerSequence>(Bottom, "Show"),
                "PowerupHintSequence", Seq(Bottom), "PowerupImage", Add<AtlasImage>(hint, "Image"), "PowerupHintTxt", Loc(hint, "Text"), "PowerupPnl", hint.transform,
                "BtnBombOriginalContainer", Bottom.transform, "BtnColorRemoverOriginalContainer", Bottom.transform, "BtnBombContainer", hint.transform,
                "BtnColorRemoverContainer", hint.transform, "BtnBombPowerUp", bomb.transform, "BtnColorRemoverPowerUp", remover.transform);
            var hover = Go("Hover", hud);
            var bucketCollider = Add<BoxCollider>(null, "BucketCollider");
            bucketCollider.transform.position = new Vector3(0, -100, 0);
            var hoverBlock = Set(hover.AddComponent<HoverBlockController>(), "BucketCollider", bucketCollider, "HoverBlock", Add<BlockRenderer>(hover, "Block"), "TrailVFX", Go("Trail", hover));
            var ui = Set(hud.AddComponent<GameUiController>(), "UICamera", camera, "TopPanelController", Top.GetComponent<TopPanelController>(), "BottomPanelController", bottom,
                "HoverBlockController", hoverBlock, "MovesUITargetObject", Top.transform, "BucketTargetObject", bucket.transform, "PowerBarUITargetObject", bar.transform,
                "Goal1UITargetObject", Top.transform, "Goal2UITargetObject", Top.transform);

            var logic = Go("Logic", game);
            Set(game.AddComponent<GameManager>(), "Logic", logic, "GameUi", hud, "BoardPrefab", board.GetComponent<BoardController>(), "GameUiController", ui,
                "CameraShakeSequence", Seq(game), "GoalsUIWobbleSequence", Seq(game), "MenuRedPoint", Go("RedPoint", hud),
                "GameCamera", camera, "UICamera", camera, "OverlayCamera", camera, "UnderUICamera", camera, "DialogCamera", camera,
                "AnimatedDialogAngelaCamera", camera, "DialogVFXCamera", camera, "EffectsController", Add<EffectsController>(logic, "Effects"),
                "DimController", Add<DimController>(logic, "Dim", "Overlay", Go("Overlay", logic)), "TutorialLineController", Add<TutorialLineController>(logic, "Line"));
        }

        private string TextOf(GameObject panel, string path) {
            return panel.transform.Find(path).GetComponent<Text>().text;
        }

        [Fact]
        public void TheGoalsPanelShowsGameModeUiDataThroughItsGoalControllers() {
            Assert.Equal("Goal", TextOf(Top, "Header"));
            Assert.Equal("Level 1", TextOf(Top, "Level"));
            var data = Top.GetComponent<GameModeUIController>().GameModeUiData;
            data.UpdateGameMode(GoalType.CollectAll, GoalType.Star1);
            data.SetGoalValue(GoalType.CollectAll, 12);
            data.SetGoalValue(GoalType.Star1, 1500);
            data.UpdateReset(true);
            Engine.RunFrame();
            Assert.Equal("Goals", TextOf(Top, "Header"));
            Assert.Equal("12", TextOf(Top, "Goal1/Short"));
            Assert.Equal("Clear <color=#fffc18>12</color> blocks", TextOf(Top, "Goal1/Desc"));
            Assert.Equal("1\u200A500", TextOf(Top, "Goal2/Short"));
            Assert.False(Top.transform.Find("Goal1/Bar").gameObject.activeSelf);
            Assert.True(Top.transform.Find("Goal2/Bar").gameObject.activeSelf);

            data.UpdateGoalValue(GoalType.CollectAll, 9);
            data.UpdateGoal2Achieved(GoalStatus.Achieved);
            Engine.RunFrame();
            Assert.Equal("11", TextOf(Top, "Goal1/Short"));
            Assert.Equal("GoalReachedIcon_UI_TEX", Top.transform.Find("Goal2/Mark").GetComponent<AtlasImage>().SpriteName);
            Assert.Null(Top.transform.Find("Goal1/Mark").GetComponent<AtlasImage>().SpriteName);
            Assert.DoesNotContain("Exception", Errors.ToString());
        }

        [Fact]
        public void TheBottomPanelShowsBottomPanelDataAndThePowerUpHint() {
            Assert.Equal("[Y]", TextOf(Bottom, "Bucket/Next"));
            Assert.Equal("1", TextOf(Bottom, "Bomb/Uses"));
            var panel = Bottom.GetComponent<BottomPanelController>();
            panel.UpdatePowerBarProgress(PowerUpType.Rainbow, 4, 10);
            panel.UpdateBucketBlock(new BucketData(new GameBlockData(BlockType.Color, null, 0, 0, ColorType.Blue)));
            panel.UpdateView();
            Engine.RunFrame();
            Assert.Equal("4/10", TextOf(Bottom, "PowerBar/Value"));
            Assert.Equal("[B]", TextOf(Bottom, "Bucket/Next"));

            Bottom.transform.Find("ColorRemover").GetComponent<Button>().onClick.Invoke();
            Assert.Equal("Tap a block to remove every block of its colour", TextOf(Bottom, "Hint/Text"));
            Assert.False(GameUiController.Instance.HoverBlockController.IsHoverEnabled);
            Assert.Equal(PowerUpType.ColorRemover, GameManager.Instance.PowerUpManager.GetActivatedPowerUp());
            Bottom.transform.Find("Hint/ColorRemover").GetComponent<Button>().onClick.Invoke();
            Assert.True(GameUiController.Instance.HoverBlockController.IsHoverEnabled);
            Assert.Equal(Bottom.transform, Bottom.transform.Find("ColorRemover").parent);
            Assert.DoesNotContain("Exception", Errors.ToString());
        }

        [Fact]
        public void APlacementsEventsEmptyTheQueueAndLeaveTheViewLikeTheLogic() {
            var game = GameManager.Instance;
            var world = game.Board.transform.TransformPoint(game.Board.TilePosition(1, 2, true));
            var camera = game.GameCamera;
            world -= camera.transform.position;
            var touch = new PointerEventData(null) { position = new Vector2((world.x / (camera.orthographicSize * camera.aspect) + 1) * Screen.width / 2,
                (world.y / camera.orthographicSize + 1) * Screen.height / 2) };
            GameUiController.Instance.OnPointerDown(touch);
            GameUiController.Instance.OnPointerUp(touch);
            Assert.True(game.Board.AnimationInProgress);
            Assert.Equal("19", TextOf(Top, "Moves"));
            Engine.RunFrames(600);

            Assert.False(game.Board.AnimationInProgress);
            Assert.NotEqual("0", TextOf(Top, "Score"));
            var logic = (GameBlockData[,])typeof(CoreBoardLogic).GetField("Blocks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game.BoardLogic);
            var views = game.Board.GetAllBlockControllers();
            var shown = 0;
            for (var row = 0; row < logic.GetLength(0); row++) {
                for (var column = 0; column < logic.GetLength(1); column++) {
                    var view = views[row][column][(int)BoardLayer.Board];
                    Assert.Equal(logic[row, column] == null, view == null);
                    if (view == null) continue;
                    shown++;
                    Assert.True(view.gameObject.activeSelf);
                    Assert.Equal(new PositionIndex(row, column), view.LastPositionIndex);
                    Assert.Equal(logic[row, column].ColorType, view.Data.ColorType);
                    Assert.True((view.transform.position - game.Board.TilePosition(row, column, false)).magnitude < 1e-4f);
                }
            }
            Assert.Equal(shown, game.Board.GetComponentsInChildren<AbstractBlockController>().Length);
            Assert.DoesNotContain("Exception", Errors.ToString());
        }
    }
}
