/*
 * Reports whether any achievement in the "achievement" JSON array is ready to claim. For each
 * entry it reads progress the same way AchievementItem's type handlers do. It returns true for the
 * first entry that has reached its "num" target and whose MidenoSaveData stage is not 2, the value
 * saved after a claim. A missing key, or an array with no such entry, gives false.
 */
using LitJson;
using Renrebex.ColorSwitch;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.Logic;

class AchievementRedPoint
{
    /// <summary>
    /// Stops at the first claimable entry, so later entries are not examined. The JSON text is
    /// parsed on every call.
    /// </summary>
    public static bool JudgeAchievement()
    {
        if (MidenoJsonManager.JsonDic.ContainsKey("achievement"))
        {
            string _achievementContent = MidenoJsonManager.JsonDic["achievement"];
            JsonData JsonA = JsonMapper.ToObject(_achievementContent);

            for (int i = 0; i < JsonA.Count; i++)
            {
                JsonData _thisJson = JsonA[i];
                string _type = _thisJson["type"].ToString();
                int Id;
                // Id and the target fall to 0 when their text does not parse, and a target of 0 is
                // met by any progress of zero or more.
                int.TryParse(_thisJson["ID"].ToString(), out Id);
                int _neednum;
                int.TryParse(_thisJson["num"].ToString(), out _neednum);

                // Entries whose type is not "1" to "5" match no branch and are never reported.
                if (_type == "1")
                {
                    int _scoreAchievementNum = MidenoSaveData.GetHighScore();

                    if (MidenoSaveData.GetStages(Id) != 2 && _scoreAchievementNum >= _neednum)
                    {
                        return true;
                    }
                }
                else if (_type == "2")
                {
                    int _StarsAchievementNum = MidenoSaveData.GetAllStars();

                    if (MidenoSaveData.GetStages(Id) != 2 && _StarsAchievementNum >= _neednum)
                    {
                        return true;
                    }
                }
                else if (_type == "3")
                {
                    // As in AchievementItem, levels passed is the current display level minus one.
                    int _level = Manager<Main>.Instance.LevelManager.CurrentLevel.DisplayLevel - 1;

                    if (MidenoSaveData.GetStages(Id) != 2 && _level >= _neednum)
                    {
                        return true;
                    }
                }
                else if (_type == "4")
                {
                    int _tooltype;
                    // Same mapping as AchievementItem: tooltype 1 to 5 picks a booster, and any
                    // other value uses TwoDirectionalRemover.
                    int.TryParse(_thisJson["tooltype"].ToString(), out _tooltype);
                    int _num = 0;
                    switch (_tooltype)
                    {
                        case 1:
                            _num = MidenoSaveData.GetBlockToolCount(BoosterType.TwoDirectionalRemover);
                            break;
                        case 2:
                            _num = MidenoSaveData.GetBlockToolCount(BoosterType.CrossRemover);
                            break;
                        case 3:
                            _num = MidenoSaveData.GetBlockToolCount(BoosterType.RainbowBlock);
                            break;
                        case 4:
                            _num = MidenoSaveData.GetBlockToolCount(BoosterType.BlockRemover);
                            break;
                        case 5:
                            _num = MidenoSaveData.GetBlockToolCount(BoosterType.ColorRemover);
                            break;
                        default:
                            _num = MidenoSaveData.GetBlockToolCount(BoosterType.TwoDirectionalRemover);
                            break;
                    }

                    if (MidenoSaveData.GetStages(Id) != 2 && _num >= _neednum)
                    {
                        return true;
                    }
                }
                else if (_type == "5")
                {
                    int _thiscolor;
                    int.TryParse(_thisJson["backcolortype"].ToString(), out _thiscolor);
                    // The number from "backcolortype" is cast directly to ColorType.
                    int _num = MidenoSaveData.GetColorBlockDataCount((ColorType)_thiscolor);

                    if (MidenoSaveData.GetStages(Id) != 2 && _num >= _neednum)
                    {
                        return true;
                    }
                }

            }
        }
        return false;
    }
}
