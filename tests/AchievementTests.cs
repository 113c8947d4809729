/*
 * xUnit tests that drive the game through the stub engine. xUnit builds a fresh instance for each
 * test, whose constructor resets Engine, points PERSISTENT_DATA_PATH at a new temp folder and
 * clears the Cell tallies; Dispose removes that folder again. One test loads scene 0, opens the
 * achievement panel from the menu button and taps rows through Claim. Another sets achievement
 * JSON and save counts and reads the red-point check by reflection. The rest register small Cell
 * prefabs and check the object pool and the vertical and horizontal loop scroll lists through
 * Values, Edge and Drag, which read cell values, measure cell edges and simulate a drag followed
 * by one frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renrebex.ColorSwitch;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.Logic;
using SG;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one after another; these tests share Engine, the
    /// environment variable and the static Cell tallies, so they must not run in parallel.
    /// </summary>
    [Collection("Engine")]
    public class AchievementTests : IDisposable
    {
        /// <summary>
        /// Cell records what reaches its methods: the index or string lands in Value, each index is
        /// appended to the shared Given list, and ScrollCellReturn calls are counted in Returns;
        /// the list tests read these back.
        /// </summary>
        class Cell : MonoBehaviour
        {
            public static List<object> Given = new List<object>();
            public static int Returns;
            public object Value;
            void ScrollCellIndex(int idx) { Value = idx; Given.Add(idx); }
            void ScrollCellContent(string s) { Value = s; }
            void ScrollCellReturn() { Returns++; }
        }

        /// <summary>
        /// A new folder name per test instance, so saves of one test never meet another's; Dispose
        /// deletes it recursively.
        /// </summary>
        readonly string persistent = Path.Combine(Path.GetTempPath(), "ach-" + Guid.NewGuid().ToString("N"));

        public AchievementTests()
        {
            Engine.Reset();
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", persistent);
            Cell.Given.Clear();
            Cell.Returns = 0;
        }

        public void Dispose()
        {
            // The variable is cleared before the folder goes, and the folder is removed only if
            // the test created it.
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", null);
            if (Directory.Exists(persistent))
                Directory.Delete(persistent, true);
        }

        [Fact]
        public void RowBindsFromSaveDataAndClaimsOnce()
        {
            GameManager.Instance = null;
            // One level with high score 2500; that 2500 is the progress shown later as "2500/100"
            // and "2500/10000".
            PlayerPrefs.SetString("LevelStats", "[{\"level\":1,\"fails\":0,\"highScore\":2500,\"stars\":2}]");
            Program.RegisterScenes();
            SceneManager.LoadScene(0);
            Engine.RunFrames(112);
            Button menu = Program.Find("Game/UI/Bottom/Menu").GetComponent<Button>();
            GameObject redPoint = Program.Find("Game/UI/Bottom/Menu/RedPoint").gameObject;
            menu.onClick.Invoke();
            Engine.RunFrames(2);
            GameObject panel = Program.Find("Canvas/AchievementPanel").gameObject;
            Transform content = panel.transform.Find("ScrollView/Content");
            AchievementItem item = content.GetChild(0).GetComponent<AchievementItem>();
            Image button = item.transform.Find("GetButton").GetComponent<Image>();
            // Index 0 is the Locked sprite, 1 Claim, 2 Claimed; the button sprite is compared by
            // reference against these to read a row's state.
            List<Sprite> sprites = new List<Sprite>();
            foreach (string s in new[] { "Locked", "Claim", "Claimed" })
                sprites.Add(Resources.Load<Sprite>("UI/Achievement/AchievementBtn" + s));

            Assert.Equal("Cell 0", item.name);
            Assert.Equal("Rising Score", item.nameText.text);
            Assert.Equal("2500/100", item.numText.text);
            Assert.Same(sprites[1], button.sprite);
            // Two taps in a row still leave 100 coins and the Claimed sprite, which is how the
            // test checks that a row pays only once.
            Claim(item);
            Claim(item);
            Assert.Equal(2, MidenoSaveData.GetStages(101));
            Assert.Equal(100, PlayerPrefs.GetInt("Coins"));
            Assert.Same(sprites[2], button.sprite);

            Claim(content.Find("Cell 1"));
            Assert.Equal(1, PlayerPrefs.GetInt("Booster_" + BoosterType.TwoDirectionalRemover));
            Assert.Equal(1, PlayerPrefs.GetInt("Booster_" + BoosterType.CrossRemover));

            // Cell 2's goal of 10000 is above 2500, so it shows Locked; a tap on it is expected to
            // close the panel and hide the menu red point.
            item = content.Find("Cell 2").GetComponent<AchievementItem>();
            Assert.Equal("2500/10000", item.numText.text);
            Assert.Same(sprites[0], item.transform.Find("GetButton").GetComponent<Image>().sprite);
            Assert.True(panel.activeSelf);
            Assert.True(redPoint.activeSelf);
            Claim(item);
            Assert.False(panel.activeSelf);
            Assert.False(redPoint.activeSelf);

            // Opened again, the rows read the save data as it is now.
            foreach (LevelStatsData stats in Manager<Main>.Instance.LevelStatsManager.AllLevelStats)
                stats.HighScore = 10000;
            // Reopening rereads the raised high scores, so Cell 2 now reads 10000/10000, and a tap
            // keeps the panel open and shows Claimed.
            menu.onClick.Invoke();
            item = content.Find("Cell 2").GetComponent<AchievementItem>();
            Assert.Equal("10000/10000", item.numText.text);
            Claim(item);
            Assert.True(panel.activeSelf);
            Assert.Same(sprites[2], item.transform.Find("GetButton").GetComponent<Image>().sprite);
        }

        // A tap on the row's claim button, as the Player's click does.
        static void Claim(Component row)
        {
            // Going through OnPointerClick, unlike onClick.Invoke on the menu button, applies the
            // Button's active and interactable checks; the stub Button ignores the null event
            // data.
            row.transform.Find("GetButton").GetComponent<Button>().OnPointerClick(null);
        }

        // AchievementRedPoint is internal to the game assembly.
        static bool RedPoint()
        {
            // GetType gives null when the type is absent, which fails here with
            // NullReferenceException; JudgeAchievement is called as a static method with no
            // arguments and its boxed result unboxed to bool.
            return (bool)typeof(AchievementItem).Assembly.GetType("AchievementRedPoint").GetMethod("JudgeAchievement").Invoke(null, null);
        }

        [Fact]
        public void RedPointShowsOnlyForReachedUnclaimed()
        {
            // Trace: 2 blue then 5 red leave the red point off, a third blue turns it on, saving
            // stage 2 for ID 8 turns it off again, and 2 ColorRemover uses turn it on.
            MidenoJsonManager.JsonDic["achievement"] = "[{\"ID\":\"7\",\"type\":\"4\",\"num\":\"2\",\"tooltype\":\"5\"}," +
                "{\"ID\":\"8\",\"type\":\"5\",\"num\":\"3\",\"backcolortype\":\"4\"}]";
            Assert.False(RedPoint());
            MidenoSaveData.AddBlockDataCount(BlockType.Color, ColorType.Blue, 2);
            MidenoSaveData.AddBlockDataCount(BlockType.Color, ColorType.Red, 5);
            Assert.False(RedPoint());
            MidenoSaveData.AddBlockDataCount(BlockType.Color, ColorType.Blue, 1);
            Assert.True(RedPoint());
            MidenoSaveData.SaveStages(8, 2);
            Assert.False(RedPoint());
            MidenoSaveData.AddBlockToolCount(BoosterType.ColorRemover, 2);
            Assert.True(RedPoint());
        }

        static void RegisterCell(string name, float height)
        {
            // The prefab is built inactive; preferredHeight is the row size the lists read through
            // the LayoutElement, and 0 leaves the size to the grid cell.
            GameObject prefab = new GameObject(name, typeof(RectTransform));
            prefab.SetActive(false);
            prefab.AddComponent<Cell>();
            prefab.AddComponent<LayoutElement>().preferredHeight = height;
            Engine.RegisterPrefab(name, prefab);
        }

        [Fact]
        public void PoolReusesReturnedObjectsAndGrows()
        {
            RegisterCell("PoolCell", 10);
            ResourceManager.Instance.InitPool("PoolCell", 2, PoolInflationType.DOUBLE);
            Transform root = ResourceManager.Instance.transform.Find("PoolCellPool");
            // Counts inactive children of the pool root, that is objects waiting in the pool
            // rather than handed out.
            Func<int> available = () => { int n = 0; foreach (Transform t in root) n += t.gameObject.activeSelf ? 0 : 1; return n; };
            Assert.Equal(3, available());
            GameObject a = ResourceManager.Instance.GetObjectFromPool("PoolCell");
            GameObject b = ResourceManager.Instance.GetObjectFromPool("PoolCell");
            Assert.True(a.activeSelf && a.GetComponent<Cell>() != null && a != b);
            Assert.Equal(1, available());
            ResourceManager.Instance.GetObjectFromPool("PoolCell");
            Assert.Equal(3, available()); // grew by 1 left + 2 in use, then gave one
            ResourceManager.Instance.ReturnObjectToPool(a);
            // A second return of the same object is expected to change nothing: available goes
            // from 3 to 4, not 5, and the next get hands a back.
            ResourceManager.Instance.ReturnObjectToPool(a);
            Assert.False(a.activeSelf);
            Assert.Equal(4, available());
            Assert.Same(a, ResourceManager.Instance.GetObjectFromPool("PoolCell"));
        }

        static LoopScrollRect MakeList<T>(string cell, Vector2 viewSize, int total) where T : LoopScrollRect
        {
            GameObject view = new GameObject("View", typeof(RectTransform));
            // The view stays inactive until size, content, prefab source and InitOnStart are all
            // set, then is switched on at the end.
            view.SetActive(false);
            ((RectTransform)view.transform).sizeDelta = viewSize;
            RectTransform content = (RectTransform)new GameObject("Content", typeof(RectTransform)).transform;
            content.SetParent(view.transform, false);
            // Top-left anchors and pivot let content children stack downward from the view's top
            // edge, which the Edge numbers rely on.
            content.anchorMin = content.anchorMax = content.pivot = new Vector2(0, 1);
            // Two fixed rows (the stub's default constraintCount) of default 100x100 cells with 10
            // spacing give a step of 110 both down a column and across to the next, as asserted
            // for children 1 and 2.
            if (typeof(T) == typeof(LoopHorizontalScrollRect))
            {
                GridLayoutGroup grid = content.gameObject.AddComponent<GridLayoutGroup>();
                grid.constraint = GridLayoutGroup.Constraint.FixedRowCount;
                grid.spacing = new Vector2(10, 10);
            }
            T list = view.AddComponent<T>();
            list.content = content;
            list.prefabSource = new LoopScrollPrefabSource { prefabName = cell };
            view.AddComponent<InitOnStart>().totalCount = total;
            view.SetActive(true);
            return list;
        }

        static List<object> Values(LoopScrollRect list)
        {
            List<object> values = new List<object>();
            foreach (Transform t in list.content)
                values.Add(t.GetComponent<Cell>().Value);
            return values;
        }

        // Top or bottom of a cell in the view's space.
        static float Edge(LoopScrollRect list, int child, bool top)
        {
            RectTransform cell = (RectTransform)list.content.GetChild(child);
            // Adds content offset, cell offset and the cell rect's top or bottom to place an edge
            // in view space.
            return list.content.localPosition.y + cell.localPosition.y + (top ? cell.rect.yMax : cell.rect.yMin);
        }

        /// <summary>
        /// A drag from the origin to (dx, dy), then one frame so the list adds and returns cells
        /// for the new position.
        /// </summary>
        static void Drag(LoopScrollRect list, float dy, float dx = 0)
        {
            list.OnBeginDrag(new PointerEventData(null) { position = Vector2.zero });
            list.OnDrag(new PointerEventData(null) { position = new Vector2(dx, dy) });
            list.OnEndDrag(new PointerEventData(null));
            Engine.RunFrame();
        }

        [Fact]
        public void VerticalListAddsAndReturnsCellsAtBothEnds()
        {
            RegisterCell("Row", 100);
            LoopScrollRect list = MakeList<LoopVerticalScrollRect>("Row", new Vector2(100, 300), 10);
            Engine.RunFrame();
            Assert.Equal(new List<object> { 0, 1, 2 }, Values(list));
            // The view spans 150 to -150, so rows stack down from 150: row 2's top is 150 - 2 *
            // 100 = -50.
            Assert.Equal(-50f, Edge(list, 2, true));

            // Dragging 250 up shows rows 1 to 5 and returns exactly one cell, row 0.
            Drag(list, 250);
            Assert.Equal(new List<object> { 1, 2, 3, 4, 5 }, Values(list));
            Assert.Equal(1, Cell.Returns);

            // An overlong drag stops at the end: the last row is 9 and its bottom sits on the
            // view's bottom edge, -150.
            Drag(list, 5000);
            List<object> end = Values(list);
            Assert.Equal(9, end[end.Count - 1]);
            Assert.Equal(-150f, Edge(list, end.Count - 1, false));

            Drag(list, -5000);
            Assert.Equal(0, Values(list)[0]);
            Assert.Equal(150f, Edge(list, 0, true));
            // No index outside 0..9 was ever handed to a cell.
            Assert.All(Cell.Given, i => Assert.InRange((int)i, 0, 9));
        }

        [Fact]
        public void HorizontalGridFillsWholeColumnsFromArraySource()
        {
            RegisterCell("Tile", 0);
            LoopScrollRect list = MakeList<LoopHorizontalScrollRect>("Tile", new Vector2(250, 210), 7);
            list.dataSource = new LoopScrollArraySource<string>(new[] { "a", "b", "c", "d", "e", "f", "g" });
            Engine.RunFrame();
            // A 210-high view fits two 100 rows plus 10 spacing, so six cells fill three whole
            // columns.
            Assert.Equal(new List<object> { "a", "b", "c", "d", "e", "f" }, Values(list));
            Vector2 a = list.content.GetChild(0).localPosition, b = list.content.GetChild(1).localPosition;
            Assert.Equal(new Vector2(0, -110), b - a);
            Assert.Equal(110f, list.content.GetChild(2).localPosition.x - a.x);

            // After dragging far left, the first child c and the fifth child g both sit in the top
            // row, so the list starts on a whole column.
            Drag(list, 0, -5000);
            Assert.Equal(new List<object> { "c", "d", "e", "f", "g" }, Values(list));
            Assert.Equal(a.y, list.content.GetChild(0).localPosition.y);
            Assert.Equal(a.y, list.content.GetChild(4).localPosition.y);
        }
    }
}
