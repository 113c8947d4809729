/*
 * Shows burst scores as pooled labels and dims the board. EffectsController registers ShowScore as
 * the board's score callback in Init. ShowScore takes an effect from the pool, parents it and
 * stamps its end time. Update returns expired effects to the pool. DimController matches its
 * overlay to the board's dimmed flag every frame.
 */
using System;
using System.Collections.Generic;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.Pool;
using UnityEngine;
using UnityEngine.UI;

namespace Renrebex.ColorSwitch.GameLogic.Effects
{
    /// <summary>
    /// A score number shown where blocks burst.
    /// </summary>
    public class BoardScoreEffect : CSPoolObject
    {
        [SerializeField]
        private Text Label;

        public float EndTime { get; private set; }

        public void Show(int score, Color color, Vector3 position, float endTime)
        {
            transform.position = position;
            Label.text = score.ToString();
            Label.color = color;
            EndTime = endTime;
        }
    }

    /// <summary>
    /// Shows the score the board reports for a block as a pooled score effect at the block, for
    /// ScoreEffectDuration seconds.
    /// </summary>
    public class EffectsController : MonoBehaviour
    {
        [SerializeField]
        private float ScoreEffectDuration = 0.8f;

        private CSPool<BoardScoreEffect> ScoreEffects;

        private readonly List<BoardScoreEffect> ShownEffects = new List<BoardScoreEffect>();

        public void Init(BoardController board, CSPool<BoardScoreEffect> scoreEffects)
        {
            ScoreEffects = scoreEffects;
            ShownEffects.Clear();
            // Init replaces any earlier handler, and it must run before the board reports its
            // first score.
            board.OnShowScore = ShowScore;
        }

        private void ShowScore(int score, Transform parent, Color color, Vector3 position)
        {
            BoardScoreEffect effect = ScoreEffects.Pop();
            // The effect keeps its local values when it is parented, and Show then sets its world
            // position.
            effect.transform.SetParent(parent, false);
            effect.Show(score, color, position, Time.time + ScoreEffectDuration);
            ShownEffects.Add(effect);
        }

        private void Update()
        {
            // The loop runs backwards so that RemoveAt does not skip the next entry.
            for (int i = ShownEffects.Count - 1; i >= 0; i--)
            {
                // A score shown at time 10 with a duration of 0.8 goes back to the pool on the
                // first frame at or after 10.8.
                if (ShownEffects[i].EndTime > Time.time)
                {
                    continue;
                }
                ScoreEffects.Push(ShownEffects[i]);
                ShownEffects.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// The dimming overlay over the board: shown while the board GameManager hands it is dimmed.
    /// </summary>
    public class DimController : MonoBehaviour
    {
        [SerializeField]
        private GameObject Overlay;

        [NonSerialized]
        public BoardController BoardController;

        private void Update()
        {
            bool dimmed = BoardController != null && BoardController.IsBoardDimmed;
            // SetActive is called only when the dimmed state changes.
            if (Overlay.activeSelf != dimmed)
            {
                Overlay.SetActive(dimmed);
            }
        }
    }
}
