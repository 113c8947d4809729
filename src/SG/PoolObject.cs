/*
 * Holds a pool name and a pooled flag on a GameObject, with no behaviour of its own.
 */
using UnityEngine;

namespace SG
{
    [AddComponentMenu("")]
    [DisallowMultipleComponent]
    public class PoolObject : MonoBehaviour
    {
        public string poolName;
        public bool isPooled = false;
    }
}
