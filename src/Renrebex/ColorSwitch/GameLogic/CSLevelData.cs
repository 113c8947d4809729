/*
 * Builds one level from its JSON. LoadLevels reads every file, and FromJson fills the plain fields
 * before calling Read for each block layer. The Board layer sets Rows and Columns, and Read then
 * uses those sizes for the optional Under and Glass layers as well. Read flips the rows while
 * filling each layer, so stored positions count upward from the bottom row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LitJson;
using Renrebex.ColorSwitch.GameLogic.Block.Data;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.Hrle.Data;
using UnityEngine;

namespace Renrebex.ColorSwitch.GameLogic
{
    /// <summary>
    /// One level, read from a JSON file in StreamingAssets/Levels. Layers are rows of cells, top
    /// row first. "Board": '.' empty, R Y G B P a colour block, W rainbow, '?' a block drawn from
    /// the trash table, b a button, x a hole; "Under": undertile powers 1-9; "Glass": '#'.
    /// </summary>
    public class CSLevelData
    {
        public string AssetName;
        public int Rows;
        public int Columns;
        public int Moves;
        public GoalType Goal1;
        public GoalType Goal2;
        public int[] ScoreGoalsStar;
        public int PowerBarPoints;
        public ColorType[] Colors;
        /// <summary>Weights of the colours that drop in; None is the weight of no block.</summary>
        public Dictionary<ColorType, int> Trash;
        public Dictionary<PowerUpType, int> PowerUps;
        /// <summary>Percent chance of a bucket block that can burst, unless the difficulty package sets it.</summary>
        public int GoodChance;
        public BackgroundTextureType BackgroundTextureType;
        public LevelBlockData BlockData = new LevelBlockData();
        public HrleLevel HrleLevel;

        public int BlockCount { get { return Rows * Columns; } }

        public bool HasGoal(GoalType type) {
            return type != GoalType.None && (Goal1 == type || Goal2 == type);
        }

        /// <summary>Every level file in StreamingAssets/Levels, in file name order.</summary>
        public static List<CSLevelData> LoadLevels() {
            // Ordinal comparison sorts by character code, so "10.json" comes before "2.json".
            var files = Directory.GetFiles(Path.Combine(Application.streamingAssetsPath, "Levels"), "*.json").OrderBy(f => f, StringComparer.Ordinal);
            return files.Select(f => FromJson(Path.GetFileNameWithoutExtension(f), File.ReadAllText(f))).ToList();
        }

        public static CSLevelData FromJson(string assetName, string json) {
            var j = JsonMapper.ToObject(json);
            var board = Strings(j["Board"]);
            var goals = Parse<GoalType>(j["Goals"]);
            // The number of board strings sets Rows, and the length of the first string sets
            // Columns. "Goals" needs at least one entry because goals[0] is read without a check,
            // and a second goal is optional.
            var level = new CSLevelData {
                AssetName = assetName, Rows = board.Length, Columns = board[0].Length, Moves = (int) j["Moves"],
                Goal1 = goals[0], Goal2 = goals.Length > 1 ? goals[1] : GoalType.None,
                ScoreGoalsStar = Enumerable.Range(0, j["ScoreGoalsStar"].Count).Select(i => (int) j["ScoreGoalsStar"][i]).ToArray(),
                PowerBarPoints = (int) j["PowerBarPoints"], GoodChance = (int) j["GoodChance"], Colors = Parse<ColorType>(j["Colors"]),
                BackgroundTextureType = (BackgroundTextureType) Enum.Parse(typeof(BackgroundTextureType), (string) j["Background"]),
                Trash = Weights<ColorType>(j["Trash"]), PowerUps = Weights<PowerUpType>(j["PowerUps"])
            };
            // The optional bucket list adds its colours in the order they are written in the file.
            if (j.ContainsKey("Bucket")) {
                level.BlockData.PredefinedBucket.AddRange(Parse<ColorType>(j["Bucket"]));
            }
            level.Read(board, level.BlockData.Blocks, c => {
                // A colour is matched by the first letter of its enum name: R Red, Y Yellow, G
                // Green, B Blue, P Purple. Lowercase 'b' matches none of them, and an unmatched
                // character gives the enum default, None.
                var color = new[] { ColorType.Red, ColorType.Yellow, ColorType.Green, ColorType.Blue, ColorType.Purple }.FirstOrDefault(t => t.ToString()[0] == c);
                var type = c == 'b' ? BlockType.Button : c == 'x' ? BlockType.Hole : BlockType.Color;
                // 'W' is a Color block with the rainbow colour.
                if (c == 'W') {
                    color = ColorType.Rainbow;
                }
                else if (type == BlockType.Color && color == ColorType.None && c != '?') {
                    throw new FormatException("Unknown board cell '" + c + "' in level " + assetName);
                }
                return new GameBlockData(type, null, 0, 0, color);
            });
            if (j.ContainsKey("Under")) {
                // The undertile power is the digit's value, so '3' gives 3.
                level.Read(Strings(j["Under"]), level.BlockData.UndertileLayer, c => new GameBlockData(BlockType.Undertile, null, c - '0', 0, ColorType.None));
            }
            if (j.ContainsKey("Glass")) {
                level.Read(Strings(j["Glass"]), level.BlockData.GlassLayer, c => new GameBlockData(BlockType.Glass, null, 0, 0, ColorType.None));
            }
            return level;
        }

        /// <summary>Adds a block for each cell of the rows that is not '.'.</summary>
        private void Read(string[] rows, List<EditorBlockData> layer, Func<char, GameBlockData> readCell) {
            for (var row = 0; row < Rows; ++row) {
                for (var column = 0; column < Columns; ++column) {
                    // The file lists the top row first, so with Rows = 5 the first string becomes
                    // row 4. An Under or Glass layer needs at least Rows strings, each at least
                    // Columns long.
                    var c = rows[Rows - 1 - row][column];
                    if (c != '.') {
                        var block = readCell(c);
                        block.Index = new PositionIndex(row, column);
                        layer.Add(new EditorBlockData(block));
                    }
                }
            }
        }

        private static string[] Strings(JsonData array) {
            return Enumerable.Range(0, array.Count).Select(i => (string) array[i]).ToArray();
        }

        private static T[] Parse<T>(JsonData array) {
            return Strings(array).Select(s => (T) Enum.Parse(typeof(T), s)).ToArray();
        }

        private static Dictionary<T, int> Weights<T>(JsonData weights) {
            // Each object key is parsed as an enum name and paired with its integer weight, for
            // example {"Red": 3, "None": 1}.
            return weights.Keys.ToDictionary(key => (T) Enum.Parse(typeof(T), key), key => (int) weights[key]);
        }
    }
}
