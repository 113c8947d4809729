using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Raven2dColorSwitch;
using Renrebex.Audio;
using Renrebex.ColorSwitch;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.GameLogic.Block.Controllers;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.Pool.PoolInfos;
using Renrebex.ColorSwitch.States.Dialogs;
using Renrebex.ColorSwitch.States.Scene;
using Renrebex.ColorSwitch.Tutorial;
using Renrebex.Logic;
using Renrebex.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>Scene 1 with its scene states and dialogs, on level 2 (won in three moves with its bucket's blocks).</summary>
    [Collection("Engine")]
    public class GameFlowTests : IDisposable
    {
        readonly string persistent = Path.Combine(Path.GetTempPath(), "flow-" + Guid.NewGuid().ToString("N"));
        readonly StringWriter errors = new StringWriter();
        readonly TextWriter consoleError = Console.Error;
        GameObject states;

        GameManager Game { get { return GameManager.Instance; } }
        static Main M { get { return Manager<Main>.Instance; } }

        static SceneStateBehaviour Active(int layer)
        {
            return Manager<SceneStateManager>.Instance.GetActiveStateBehaviour(layer);
        }

        public GameFlowTests()
        {
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", persistent);
            Console.SetError(errors);
            Engine.Reset();
            GameManager.Instance = null;
            PlayerPrefs.SetInt("CurrentLevel", 2);
            Engine.RegisterScene(1, BuildScene);
            SceneManager.LoadScene(1);
            Engine.RunFrames(2);
            GamePlayRandom.Init(3);
        }

        public void Dispose()
        {
            Console.SetError(consoleError);
            Engine.Reset();
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", null);
            if (Directory.Exists(persistent))
                Directory.Delete(persistent, true);
            Assert.DoesNotContain("Exception", errors.ToString());
        }

        static FieldInfo Field(object target, string name)
        {
            FieldInfo field = null;
            for (Type t = target.GetType(); field == null; t = t.BaseType)
                field = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field;
        }

        static T Set<T>(T target, params object[] fields)
        {
            for (int i = 0; i < fields.Length; i += 2)
                Field(target, (string)fields[i]).SetValue(target, fields[i + 1]);
            return target;
        }

        static GameObject Go(string name, GameObject parent = null)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent == null ? null : parent.transform, false);
            return go;
        }

        /// <summary>Fills each unset serialized object reference with a child named after the field (as BoardViewTests).</summary>
        static T Wire<T>(T component) where T : Component
        {
            for (Type type = component.GetType(); type.Assembly == typeof(Main).Assembly; type = type.BaseType)
            {
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Type kind = f.FieldType;
                    if (!(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || f.IsNotSerialized || f.GetValue(component) != null
                        || !(kind == typeof(GameObject) || typeof(Component).IsAssignableFrom(kind) && !kind.IsAbstract))
                        continue;
                    GameObject go = Go(f.Name, component.gameObject);
                    if (kind == typeof(Localizer))
                        go.AddComponent<Text>();
                    f.SetValue(component, kind == typeof(GameObject) ? go : kind == typeof(Transform) ? go.transform : (object)Wire(go.AddComponent(kind)));
                }
            }
            return component;
        }

        T[] Three<T>(string name) where T : Component
        {
            return Enumerable.Range(0, 3).Select(i => Go(name + i, states).AddComponent<T>()).ToArray();
        }

        void BuildScene()
        {
            GameObject main = Go("Main");
            RavenSequenceHolder holder = Wire(Go("Sequence").AddComponent<RavenSequenceHolder>());
            Engine.RegisterPrefab("Sequence", holder.gameObject);
            ColorBlockController block = Wire(Set(Go("ColorBlock").AddComponent<ColorBlockController>(), "ParticleSystemList", new ParticleSystem[0]));
            Engine.RegisterPrefab("ColorBlock", block.gameObject);
            Set(Wire(main.AddComponent<Main>()).Pools, "BlockPoolInfos", new List<BlockPoolInfo> { new BlockPoolInfo { BlockType = BlockType.Color, Prefab = block } }, "SequencePoolInfos",
                Enum.GetValues(typeof(SequenceType)).Cast<SequenceType>().Select(t => new SequencePoolInfo { SequenceType = t, Prefab = holder }).ToList());
            main.AddComponent<MessageEventManager>();
            main.AddComponent<AudioEventManager>();
            Wire(main.AddComponent<TutorialManager>());
            states = Go("States");
            states.AddComponent<SceneStateManager>();
            Set(Wire(states.AddComponent<PreGameSceneStateController>()), "BoosterButtons", Three<Button>("B"), "BoosterTexts", Three<Text>("T"));
            Wire(states.AddComponent<GameSceneStateController>());
            Wire(states.AddComponent<GameOverDialogStateController>());
            Wire(states.AddComponent<GameFailedDialogStateController>());
            Wire(states.AddComponent<StarAwardDialogStateController>());

            BoardController board = Wire(Set(Go("Board").AddComponent<BoardController>(), "Universe", main.GetComponent<Main>().Universe, "BoardMeshMaterial", new Material((Shader)null)));
            Engine.RegisterPrefab("Board", board.gameObject);
            GameManager game = Wire(Set(Go("Game").AddComponent<GameManager>(), "BoardPrefab", board));
        }

        object Get<T>(string field) where T : SceneStateBehaviour
        {
            return Field(states.GetComponent<T>(), field).GetValue(states.GetComponent<T>());
        }

        void Click<T>(string button) where T : SceneStateBehaviour
        {
            ((Button)Get<T>(button)).OnPointerClick(null);
            Engine.RunFrame();
        }

        string Info<T>() where T : SceneStateBehaviour
        {
            return ((Text)Get<T>("InfoText")).text;
        }

        void StartLevel()
        {
            Click<PreGameSceneStateController>("StartButton");
            Engine.RunFrames(60);
        }

        void Place(int row, int column)
        {
            Assert.IsType<GameSceneStateController>(Active(0));
            Assert.True(Game.PlaceBlock(new PositionIndex(row, column)));
            Engine.RunFrames(90);
        }

        /// <summary>Spends the moves on free cells from the top row down (a rejected cell costs no move).</summary>
        void RunOutOfMoves()
        {
            for (int cell = 0; Game.ScoreManager.CanMakeMove; cell++)
                if (Game.PlaceBlock(new PositionIndex(3 - cell / 5 % 4, cell % 5)))
                    Engine.RunFrames(90);
        }

        string[] Analytics(string eventId)
        {
            return File.ReadAllLines(Path.Combine(persistent, "analytics.jsonl")).Where(l => l.Contains("\"eventId\":\"" + eventId + "\"")).ToArray();
        }

        [Fact]
        public void PreGameStartsPlayAndAWinShowsTheStarsAndGoesOnToTheNextLevel()
        {
            Assert.IsType<PreGameSceneStateController>(Active(0));
            Assert.Equal("Level 2\nLives 5", Info<PreGameSceneStateController>());
            StartLevel();
            foreach (int column in new[] { 2, 1, 2 })
                Place(0, column);

            Assert.IsType<StarAwardDialogStateController>(Active(1));
            Assert.StartsWith("Level 2 complete!\nStars 1/3\nScore 90\nLevel 3 unlocked", Info<StarAwardDialogStateController>());
            Assert.Equal(3, M.LevelManager.CurrentLevel.DisplayLevel);
            Assert.Equal(90, MidenoSaveData.GetHighScore());
            Assert.Equal(1, MidenoSaveData.GetAllStars());
            Assert.Contains("\"p1\":\"Win\"", Analytics("finish").Single());
            Assert.Single(Analytics("move-type"));

            Click<StarAwardDialogStateController>("ContinueButton");
            Assert.Null(Active(1));
            Assert.IsType<PreGameSceneStateController>(Active(0));
            Assert.Equal(3, Game.PlayingLevelNumber);
            Assert.Contains("\"p3\":3", Analytics("start")[1]);
        }

        [Fact]
        public void RunningOutOfMovesOffersMovesForCoinsAndBuyingThemPlaysOn()
        {
            M.PurchaseHelper.GiveAdjustedCoins(150);
            StartLevel();
            RunOutOfMoves();
            Assert.IsType<GameOverDialogStateController>(Active(1));
            Assert.Equal("Out of moves!\nGoals left: CollectAll\n+5 moves for 100 coins (you have 150)", Info<GameOverDialogStateController>());

            Click<GameOverDialogStateController>("BuyButton");
            Assert.Null(Active(1));
            Assert.Equal(50, M.PurchaseHelper.Coins);
            Assert.Equal(5, Game.ScoreManager.MovesLeft);

            RunOutOfMoves();
            Click<GameOverDialogStateController>("BuyButton");
            Assert.IsType<GameOverDialogStateController>(Active(1));
            Assert.Equal(50, M.PurchaseHelper.Coins);
        }

        [Fact]
        public void GivingUpLosesALifeAndTheFailedDialogPlaysTheLevelAgain()
        {
            StartLevel();
            RunOutOfMoves();
            Click<GameOverDialogStateController>("GiveUpButton");

            Assert.IsType<GameFailedDialogStateController>(Active(1));
            Assert.Equal("Level 2 failed\nGoals left: CollectAll\nLives 4", Info<GameFailedDialogStateController>());
            Assert.Equal(1, Game.LevelStatsData.FailCount);
            Assert.Contains("\"p1\":\"lose\"", Analytics("lost").Single());
            Assert.Contains("\"p1\":\"Lose\"", Analytics("finish").Single());

            Click<GameFailedDialogStateController>("RetryButton");
            Assert.IsType<PreGameSceneStateController>(Active(0));
            Assert.Equal(8, Game.ScoreManager.MovesLeft);
            Assert.Contains("\"p1\":\"restart\"", Analytics("start").Last());
        }

        [Fact]
        public void QuittingBeforeAnyMoveCostsNothingAndAfterAMoveLosesALife()
        {
            StartLevel();
            Click<GameSceneStateController>("QuitButton");
            Assert.IsType<PreGameSceneStateController>(Active(0));
            Assert.Null(Active(1));
            Assert.Equal(5, M.MainGameLogic.Lives);
            Assert.Equal(0, Game.LevelStatsData.FailCount);
            Assert.Contains("\"p1\":\"Quit\"", Analytics("finish").Single());

            StartLevel();
            Place(3, 0);
            Click<GameSceneStateController>("QuitButton");
            Assert.IsType<GameFailedDialogStateController>(Active(1));
            Assert.Equal(4, M.MainGameLogic.Lives);
            Assert.Contains("\"p1\":\"quit\"", Analytics("lost").Single());
        }

        [Fact]
        public void WithoutLivesTheLevelDoesNotStartUntilALifeComesBack()
        {
            MainGameLogic lives = M.MainGameLogic;
            lives.TakeLives(5, "test");
            Click<PreGameSceneStateController>("StartButton");
            Assert.IsType<PreGameSceneStateController>(Active(0));

            long start = long.Parse(PlayerPrefs.GetString("LivesRefillStart"));
            PlayerPrefs.SetString("LivesRefillStart", (start - 2 * MainGameLogic.LifeRefillSeconds - 5).ToString());
            Assert.Equal(2, lives.Lives);
            Assert.Equal(start - 5, long.Parse(PlayerPrefs.GetString("LivesRefillStart")));
            Click<PreGameSceneStateController>("StartButton");
            Assert.IsType<GameSceneStateController>(Active(0));
        }
    }
}
