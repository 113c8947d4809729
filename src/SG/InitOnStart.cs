/*
 * On Start, copies the count set in the inspector into the LoopScrollRect on the same object and
 * fills its cells from index 0.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SG
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(LoopScrollRect))]
    public class InitOnStart : MonoBehaviour
    {
        public int totalCount = -1;

        private void Start()
        {
            LoopScrollRect loopScrollRect = GetComponent<LoopScrollRect>();
            loopScrollRect.totalCount = totalCount;
            loopScrollRect.RefillCells(0);
        }
    }
}
