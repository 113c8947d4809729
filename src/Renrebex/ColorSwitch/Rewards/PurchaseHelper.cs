using System.Collections.Generic;
using Renrebex.ColorSwitch.GameLogic;
using UnityEngine;

namespace Renrebex.ColorSwitch.Rewards
{
    /// <summary>
    /// One reward: an amount of a booster.
    /// </summary>
    public class PropRewardParam
    {
        public BoosterType type;
        public int amount;
    }

    /// <summary>
    /// The saved inventory in PlayerPrefs: coins under "Coins", boosters under "Booster_" and the
    /// booster's name. Rewards add to it; buying and starting a level with a booster take from it.
    /// </summary>
    public class PurchaseHelper
    {
        public int Coins {
            get { return PlayerPrefs.GetInt("Coins", 0); }
        }

        public int GetBoosterCount(BoosterType type) {
            return PlayerPrefs.GetInt("Booster_" + type, 0);
        }

        public void GiveAdjustedCoins(int amount) {
            Add("Coins", amount);
        }

        public void GiveAdjustProps(List<PropRewardParam> props) {
            foreach (PropRewardParam prop in props) {
                Add("Booster_" + prop.type, prop.amount);
            }
        }

        /// <summary>
        /// Takes the price when there are enough coins; false leaves the coins as they are.
        /// </summary>
        public bool SpendCoins(int price) {
            return Take("Coins", price);
        }

        public bool UseBooster(BoosterType type) {
            return Take("Booster_" + type, 1);
        }

        private static bool Take(string key, int amount) {
            if (PlayerPrefs.GetInt(key, 0) < amount) {
                return false;
            }
            Add(key, -amount);
            return true;
        }

        private static void Add(string key, int amount) {
            PlayerPrefs.SetInt(key, PlayerPrefs.GetInt(key, 0) + amount);
            PlayerPrefs.Save();
        }
    }
}
