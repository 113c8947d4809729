using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Loads the JSON tables shipped in StreamingAssets/Json, one file per table (achievement.json
/// holds the "achievement" table), into JsonDic keyed by the file name.
/// </summary>
public class MidenoJsonManager
{
    private static MidenoJsonManager _instance;
    public static Dictionary<string, string> JsonDic = new Dictionary<string, string>();

    public static MidenoJsonManager GetInstance()
    {
        if (_instance == null)
        {
            _instance = new MidenoJsonManager();
        }
        return _instance;
    }

    public void Init()
    {
        JsonDic.Clear();
        string dir = Path.Combine(Application.streamingAssetsPath, "Json");
        if (Directory.Exists(dir))
        {
            foreach (string file in Directory.GetFiles(dir, "*.json"))
            {
                JsonDic[Path.GetFileNameWithoutExtension(file)] = File.ReadAllText(file);
            }
        }
    }
}
