using Renrebex.ColorSwitch;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.Logic;
using UnityEngine;

/// <summary>
/// Saved counters behind the achievements, kept in PlayerPrefs and written at once: the claim
/// stage per achievement ID, tool uses per booster and bursts per colour. High score and stars
/// come from the levels' saved stats.
/// </summary>
public static class MidenoSaveData
{
    /// <summary>
    /// The best high score of any level.
    /// </summary>
    public static int GetHighScore()
    {
        int best = 0;
        foreach (LevelStatsData stats in Manager<Main>.Instance.LevelStatsManager.AllLevelStats)
        {
            best = Mathf.Max(best, stats.HighScore);
        }
        return best;
    }

    /// <summary>
    /// The stars of all levels added up.
    /// </summary>
    public static int GetAllStars()
    {
        int stars = 0;
        foreach (LevelStatsData stats in Manager<Main>.Instance.LevelStatsManager.AllLevelStats)
        {
            stars += stats.AchievedStarCount;
        }
        return stars;
    }

    /// <summary>
    /// 0 until a stage is saved for the ID.
    /// </summary>
    public static int GetStages(int id)
    {
        return PlayerPrefs.GetInt("AchievementStage_" + id, 0);
    }

    public static void SaveStages(int id, int stage)
    {
        PlayerPrefs.SetInt("AchievementStage_" + id, stage);
        PlayerPrefs.Save();
    }

    public static int GetBlockToolCount(BoosterType type)
    {
        return PlayerPrefs.GetInt("ToolCount_" + type, 0);
    }

    public static void AddBlockToolCount(BoosterType type, int count)
    {
        Add("ToolCount_" + type, count);
    }

    public static int GetColorBlockDataCount(ColorType color)
    {
        return PlayerPrefs.GetInt("ColorBlockCount_" + color, 0);
    }

    /// <summary>
    /// Counts bursts by colour, whatever the block type.
    /// </summary>
    public static void AddBlockDataCount(BlockType blockType, ColorType color, int count)
    {
        Add("ColorBlockCount_" + color, count);
    }

    private static void Add(string key, int count)
    {
        PlayerPrefs.SetInt(key, PlayerPrefs.GetInt(key, 0) + count);
        PlayerPrefs.Save();
    }
}
