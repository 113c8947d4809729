/*
 * Builds one row of an achievement list from the "achievement" JSON array in
 * MidenoJsonManager.JsonDic and lets the player claim its reward. ScrollCellIndex picks the entry
 * by index, fills the texts and hands off to HandleAllType. HandleAllType dispatches on the
 * entry's "type" to a handler that reads the matching progress counter, sets the "current/target"
 * text and the slider, and chooses the button state. That state, kept in isCanGet, decides what
 * ButtonClick does: claim and grant the reward, do nothing, or close the achievement UI.
 */
using System;
using System.Collections.Generic;

using Renrebex.Logic;
using Renrebex.ColorSwitch;
using Renrebex.ColorSwitch.Rewards;
using System;
using System.Collections.Generic;
using Renrebex.Audio;
using Renrebex.Logic;
using Renrebex.ColorSwitch;
using UnityEngine;
using UnityEngine.UI;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.GameLogic;
using System.Collections.Generic;
using LitJson;
using UnityEngine;
using UnityEngine.SceneManagement;

public class AchievementItem : MonoBehaviour
{
    /// <summary>
    /// Entry of the parsed achievement array for this row. ScrollCellIndex sets it and every other
    /// method reads it, so they must not run before it.
    /// </summary>
    private JsonData _thisJson;
    private int Id;
    [SerializeField] private AudioEventData click;
    /// <summary>
    /// Button state, also used as the index into buttonSprites: 0 means the target is not reached,
    /// 1 means reached but unclaimed, and 2 means already claimed.
    /// </summary>
    private int isCanGet = 0;
    public Image image;
    public Text nameText;
    public Text conditionText;
    public Slider _slider;
    public Text numText;
    /// <summary>
    /// Needs at least three sprites, one for each isCanGet state.
    /// </summary>
    [SerializeField] private List<Sprite > buttonSprites =new List<Sprite >();
    [SerializeField] private Image getbutton;


    /// <summary>
    /// Renames the GameObject after the index and, only if the "achievement" key exists, loads
    /// entry idx. The JSON text is parsed again on every call.
    /// </summary>
    private void ScrollCellIndex(int idx)
    {
        var strName = "Cell " + idx.ToString ();
        gameObject.name = strName;

        if (MidenoJsonManager.JsonDic.ContainsKey ("achievement")) 
        {
            string _achievementContent = MidenoJsonManager.JsonDic["achievement"];
            JsonData JsonA= JsonMapper.ToObject(_achievementContent);
            _thisJson = JsonA[idx];
            // A non-numeric ID leaves Id at 0. Id is the key passed to MidenoSaveData.GetStages
            // and SaveStages.
            int.TryParse (_thisJson ["ID"].ToString (), out Id);
            nameText.text = _thisJson ["name"].ToString ();
            conditionText.text = _thisJson ["condition"].ToString ();

            HandleAllType ();
        }

    }

    private void SetData()
    {
        numText.text = "0/" + _thisJson["num"].ToString();
        _slider.value = 0;
    }

    private void HandleAllType ()
    {
        string _type = _thisJson ["type"].ToString ();
        switch (_type) 
        {
        case "1":
            ScoreAchievement ();

            break;
        case "2":
            StarsAchievement ();

            break;
        case "3":
            CheckPointAchievement ();
            break;
        case "4":
            ToolAchievement ();
            break;
        case "5":
            DeleteColorAchievement ();
            break;
        // Unknown types only show "0/num" with an empty slider, and isCanGet keeps whatever value
        // it had before.
        default:
            SetData ();
            break;

        }
    }

    // 最高得分成就
    private void ScoreAchievement ()
    {
        int _scoreAchievementNum = MidenoSaveData.GetHighScore ();
        numText.text = _scoreAchievementNum + "/" + _thisJson ["num"].ToString ();
        int _neednum;
        int.TryParse (_thisJson ["num"].ToString(), out _neednum);
        // Progress ratio as float division: a high score of 150 against num "300" gives 0.5.
        // Unity's Slider clamps values to its range, so progress past the target shows as full.
        _slider.value = 1.0f * _scoreAchievementNum / _neednum;

        // Stage 2 is what ButtonClick saves after a claim, so a claimed achievement keeps the
        // claimed sprite whatever its progress. Otherwise the button becomes claimable once
        // progress reaches num. Every handler below uses this same three-way check.
        if (MidenoSaveData.GetStages (Id) == 2) 
        {
            getbutton.sprite = buttonSprites [2];
            isCanGet = 2;
        } 
        else if (_scoreAchievementNum >= _neednum)
        {
            getbutton.sprite = buttonSprites [1];
            isCanGet = 1;
        } 
        else 
        {
            getbutton.sprite = buttonSprites [0];
            isCanGet = 0;
        }
    }


    // 星星成就
    private void StarsAchievement ()
    {
        int _StarsAchievementNum = MidenoSaveData.GetAllStars();
        numText.text = _StarsAchievementNum + "/" + _thisJson ["num"].ToString ();
        int _neednum;
        int.TryParse (_thisJson ["num"].ToString(), out _neednum);
        _slider.value = 1.0f * _StarsAchievementNum / _neednum;

        if (MidenoSaveData.GetStages (Id) == 2) 
        {
            getbutton.sprite = buttonSprites [2];
            isCanGet = 2;
        } 
        else if (_StarsAchievementNum >= _neednum)
        {
            getbutton.sprite = buttonSprites [1];
            isCanGet = 1;
        } 
        else 
        {
            getbutton.sprite = buttonSprites [0];
            isCanGet = 0;
        }
    }

    // 通关成就
    private void CheckPointAchievement ()
    {
        // Counts levels passed as the current display level minus one, so a player on level 11 has
        // passed 10.
        int _level = Manager<Main>.Instance.LevelManager.CurrentLevel.DisplayLevel - 1;
        numText.text = _level + "/" + _thisJson ["num"].ToString ();

        int _neednum;
        int.TryParse (_thisJson ["num"].ToString(), out _neednum);
        _slider.value = 1.0f * _level / _neednum;

        if (MidenoSaveData.GetStages (Id) == 2) 
        {
            getbutton.sprite = buttonSprites [2];
            isCanGet = 2;
        } 
        else if (_level >= _neednum)
        {
            getbutton.sprite = buttonSprites [1];
            isCanGet = 1;
        } 
        else 
        {
            getbutton.sprite = buttonSprites [0];
            isCanGet = 0;
        }
    }

    // 使用道具成就
    private void ToolAchievement ()
    {
        int _tooltype;
        // A tooltype of 1 to 5 selects a booster counter. Any other value, including text that
        // fails to parse and becomes 0, falls back to TwoDirectionalRemover.
        int.TryParse (_thisJson ["tooltype"].ToString (), out _tooltype);
        int _num = 0;
        switch (_tooltype) 
        {
        case 1:
            _num = MidenoSaveData.GetBlockToolCount (BoosterType.TwoDirectionalRemover);
            break;
        case 2:
            _num = MidenoSaveData.GetBlockToolCount (BoosterType.CrossRemover);
            break;
        case 3:
            _num = MidenoSaveData.GetBlockToolCount (BoosterType.RainbowBlock);
            break;
        case 4:
            _num = MidenoSaveData.GetBlockToolCount (BoosterType.BlockRemover);
            break;
        case 5:
            _num = MidenoSaveData.GetBlockToolCount (BoosterType.ColorRemover);
            break;
        default:
            _num = MidenoSaveData.GetBlockToolCount (BoosterType.TwoDirectionalRemover);
            break;
        }
        numText.text = _num + "/" + _thisJson ["num"].ToString ();

        int _neednum;
        int.TryParse (_thisJson ["num"].ToString(), out _neednum);
        _slider.value = 1.0f * _num / _neednum;

        if (MidenoSaveData.GetStages (Id) == 2) 
        {
            getbutton.sprite = buttonSprites [2];
            isCanGet = 2;
        } 
        else if (_num >= _neednum)
        {
            getbutton.sprite = buttonSprites [1];
            isCanGet = 1;
        } 
        else 
        {
            getbutton.sprite = buttonSprites [0];
            isCanGet = 0;
        }
    }

    // 消色成就
    private void DeleteColorAchievement ()
    {
        int _thiscolor;
        int.TryParse (_thisJson ["backcolortype"].ToString (), out _thiscolor);
        // The parsed "backcolortype" number is cast straight to ColorType, so it must match that
        // enum's numeric values.
        int _num = MidenoSaveData.GetColorBlockDataCount ((ColorType)_thiscolor);
        numText.text = _num + "/" + _thisJson ["num"].ToString ();
        int _neednum;
        int.TryParse (_thisJson ["num"].ToString(), out _neednum);
        _slider.value = 1.0f * _num / _neednum;

        if (MidenoSaveData.GetStages (Id) == 2) 
        {
            getbutton.sprite = buttonSprites [2];
            isCanGet = 2;
        } 
        else if (_num >= _neednum)
        {
            getbutton.sprite = buttonSprites [1];
            isCanGet = 1;
        } 
        else 
        {
            getbutton.sprite = buttonSprites [0];
            isCanGet = 0;
        }
    }


    /// <summary>
    /// Acts on the state set by the last type handler.
    /// </summary>
    public void ButtonClick()
    {
        switch (isCanGet) 
        {
        case 2 :
            break;
        case 1 :
            // The claimed stage is saved and the state flipped before any reward is given, so a
            // second click lands in case 2 and grants nothing.
            MidenoSaveData.SaveStages (Id,2);
            isCanGet = 2;
            getbutton.sprite = buttonSprites [2];

            if (Manager<AudioEventManager>.Instance != null)
            {
                Manager<AudioEventManager>.Instance.PlayOneShot(click, null);
            }

            // A null list means the reward was coins, which GetPropParamList has already granted.
            List<PropRewardParam > _propParamList = GetPropParamList ();
            if (_propParamList!=null) 
            {
                Manager<Main>.Instance.PurchaseHelper.GiveAdjustProps(_propParamList);
            }

            break ;
        case 0:
        default:
            // When there is nothing to claim, a click invokes the close-achievement event if it
            // has subscribers.
            if (TempEventManager.delegateColseAchievementUIEvent != null)
            {
                TempEventManager.delegateColseAchievementUIEvent();
            }

            break;
        }
    }

    /// <summary>
    ///  获取道具奖励对象的参数list
    /// </summary>
    /// <returns>The parameters list.</returns>
    private List<PropRewardParam > GetPropParamList ()
    {
        List<PropRewardParam > _list = new List<PropRewardParam> ();
        string _listIdStr = _thisJson ["rewardIdList"].ToString ();
        string _listNumStr = _thisJson ["rewardNumList"].ToString ();
        // "rewardIdList" and "rewardNumList" are parallel ';'-separated lists matched by position,
        // so the count list needs at least as many items as the id list.
        string[] _idList = _listIdStr.Split(new char [] { ';' });
        string[] _numList = _listNumStr.Split(new char [] { ';' });

        // A single id of "1" is a coin reward. The first count is granted as coins here, and null
        // is returned so the caller skips props.
        if (_idList.Length==1&&_idList[0] =="1"  )
        {
            int _coinsnum;
            int.TryParse(_numList[0] ,out _coinsnum);
            Manager<Main>.Instance.PurchaseHelper.GiveAdjustedCoins(_coinsnum);
            return null;
        }

        // Ids "2;4" with counts "3;1" give three TwoDirectionalRemover and one RainbowBlock.
        for (int i = 0; i < _idList.Length; i++) 
        {
            PropRewardParam _onenum = new PropRewardParam ();
            switch (_idList [i]) 
            {
                case "2":
                _onenum.type = BoosterType.TwoDirectionalRemover;
                break;
            case "3":
                _onenum.type = BoosterType.CrossRemover;
                break;
            case "4":
                _onenum.type = BoosterType.RainbowBlock;
                break;
            case "5":
                _onenum.type = BoosterType.BlockRemover;
                break;
                case "6":
                _onenum.type = BoosterType.ColorRemover;
                break;
            // An id outside "2" to "6" leaves type at its default value, but the entry is still
            // added with its count.
            default:
                break;
            }
            // A count that fails to parse becomes 0.
            int.TryParse (_numList [i], out _onenum.amount);
            _list.Add (_onenum);
        }
        return _list;
    }


    public void Awake()
	{
	}

    public void OnDestroy()
	{
	}

}
