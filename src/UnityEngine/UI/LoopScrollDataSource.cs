/*
 * Defines how a scroll cell gets its data and where cell objects come from. The data sources pass
 * a cell its index, or the array element at that index, through SendMessage. The prefab source
 * takes cells from a named pool in SG.ResourceManager, creating the pool on first use, and returns
 * them after notifying the cell.
 */
using UnityEngine.Serialization;

namespace UnityEngine.UI
{
    public abstract class LoopScrollDataSource
    {
        public abstract void ProvideData(Transform transform, int idx);
    }

    public class LoopScrollSendIndexSource : LoopScrollDataSource
    {
        /// <summary>
        /// The private constructor leaves Instance as the only object of this type.
        /// </summary>
        private LoopScrollSendIndexSource() { }

        public static readonly LoopScrollSendIndexSource Instance = new LoopScrollSendIndexSource();

        public override void ProvideData(Transform transform, int idx)
        {
            // Without SendMessageOptions, Unity logs an error when no component has a
            // ScrollCellIndex method.
            transform.SendMessage("ScrollCellIndex", idx);
        }
    }

    public class LoopScrollArraySource<T> : LoopScrollDataSource
    {
        T[] objectsToFill;
        public LoopScrollArraySource(T[] objectsToFill)
        {
            // Keeps the array reference itself, so later changes to its elements show up in cells.
            this.objectsToFill = objectsToFill;
        }
        public override void ProvideData(Transform transform, int idx)
        {
            // idx is not range-checked; an index outside the array throws
            // IndexOutOfRangeException.
            transform.SendMessage("ScrollCellContent", objectsToFill[idx]);
        }
    }

    [System.Serializable]
    public class LoopScrollPrefabSource
    {
        public string prefabName;
        public int poolSize = 5;
        private bool inited = false;

        public virtual GameObject GetObject()
        {
            if (!inited)
            {
                // The pool is created on first use with poolSize and doubling growth; inited is
                // per source, so two sources with the same prefabName each call InitPool.
                SG.ResourceManager.Instance.InitPool(prefabName, poolSize, SG.PoolInflationType.DOUBLE);
                inited = true;
            }
            return SG.ResourceManager.Instance.GetObjectFromPool(prefabName);
        }
        public virtual void ReturnObject(Transform go)
        {
            // The cell is notified before it goes back to the pool; cells without a handler are
            // allowed.
            go.SendMessage("ScrollCellReturn", SendMessageOptions.DontRequireReceiver);
            SG.ResourceManager.Instance.ReturnObjectToPool(go.gameObject);
        }
    }
}
