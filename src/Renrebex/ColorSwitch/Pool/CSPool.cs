using System;
using System.Collections.Generic;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.GameLogic.Block.Controllers;
using Renrebex.ColorSwitch.GameLogic.Effects;
using Renrebex.ColorSwitch.Pool.PoolInfos;
using Raven2dColorSwitch;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Renrebex.ColorSwitch.Pool
{
    /// <summary>
    /// Instances of prefabs by key. Pop reuses a waiting instance of the key or makes a new one
    /// from the key's prefab; Push puts an instance back under the pool's parent. Only popped
    /// instances are taken back, so a second push of the same instance does nothing.
    /// </summary>
    public class CSPool<T> where T : Component
    {
        private readonly Dictionary<int, T> Prefabs = new Dictionary<int, T>();
        private readonly Dictionary<int, Stack<T>> Free = new Dictionary<int, Stack<T>>();
        private readonly Dictionary<T, int> Active = new Dictionary<T, int>();
        private readonly Transform Parent;

        public CSPool(Transform parent)
        {
            Parent = parent;
        }

        public void AddPrefab(int key, T prefab)
        {
            Prefabs[key] = prefab;
        }

        public T Pop(int key = 0)
        {
            T obj = null;
            Stack<T> free;
            while (obj == null && Free.TryGetValue(key, out free) && free.Count > 0)
            {
                obj = free.Pop();
            }
            if (obj == null)
            {
                T prefab;
                if (!Prefabs.TryGetValue(key, out prefab) || prefab == null)
                {
                    throw new Exception(string.Format("No pool prefab for key {0} in pool of {1}", key, typeof(T).Name));
                }
                obj = Object.Instantiate(prefab, Parent);
                OnCreate(obj, key);
            }
            Active[obj] = key;
            CSPoolObject poolObject = obj as CSPoolObject;
            if (poolObject != null)
            {
                poolObject.OnPoolPop();
            }
            else
            {
                obj.gameObject.SetActive(true);
            }
            return obj;
        }

        public void Push(T obj)
        {
            int key;
            if (ReferenceEquals(obj, null) || !Active.TryGetValue(obj, out key))
            {
                return;
            }
            Active.Remove(obj);
            // An instance destroyed with a parent it was left under is only forgotten.
            if (obj == null)
            {
                return;
            }
            CSPoolObject poolObject = obj as CSPoolObject;
            if (poolObject != null)
            {
                poolObject.OnPoolPush();
            }
            else
            {
                obj.gameObject.SetActive(false);
            }
            obj.transform.SetParent(Parent, false);
            if (!Free.ContainsKey(key))
            {
                Free[key] = new Stack<T>();
            }
            Free[key].Push(obj);
        }

        public void PushAll()
        {
            foreach (T obj in new List<T>(Active.Keys))
            {
                Push(obj);
            }
        }

        protected virtual void OnCreate(T obj, int key)
        {
        }
    }

    public class BlocksPoolManager : CSPool<AbstractBlockController>
    {
        public BlocksPoolManager(Transform parent, List<BlockPoolInfo> infos) : base(parent)
        {
            foreach (BlockPoolInfo info in infos)
            {
                AddPrefab((int)info.BlockType, info.Prefab);
            }
        }

        /// <summary>
        /// The controller made from the block type's prefab.
        /// </summary>
        public AbstractBlockController Pop(BlockType blockType)
        {
            return Pop((int)blockType);
        }
    }

    public class SequencesPoolManager : CSPool<RavenSequenceHolder>
    {
        public SequencesPoolManager(Transform parent, List<SequencePoolInfo> infos) : base(parent)
        {
            foreach (SequencePoolInfo info in infos)
            {
                AddPrefab((int)info.SequenceType, info.Prefab);
            }
        }

        public RavenSequenceHolder Pop(SequenceType sequenceType)
        {
            return Pop((int)sequenceType);
        }

        /// <summary>
        /// One prefab may serve several types, so each new holder is marked with the type it was
        /// made for.
        /// </summary>
        protected override void OnCreate(RavenSequenceHolder holder, int key)
        {
            holder.SequenceType = (SequenceType)key;
        }
    }

    /// <summary>
    /// The game scene's pools: blocks, block sequences and the board's score effects.
    /// </summary>
    public class CSPoolManager : MonoBehaviour
    {
        [SerializeField]
        private List<BlockPoolInfo> BlockPoolInfos = new List<BlockPoolInfo>();

        [SerializeField]
        private List<SequencePoolInfo> SequencePoolInfos = new List<SequencePoolInfo>();

        [SerializeField]
        private BoardScoreEffect BoardScoreEffectPrefab;

        public BlocksPoolManager BlocksPoolManager { get; private set; }
        public SequencesPoolManager SequencesPoolManager { get; private set; }
        public CSPool<BoardScoreEffect> BoardScoreEffects { get; private set; }

        private void Awake()
        {
            BlocksPoolManager = new BlocksPoolManager(transform, BlockPoolInfos);
            SequencesPoolManager = new SequencesPoolManager(transform, SequencePoolInfos);
            BoardScoreEffects = new CSPool<BoardScoreEffect>(transform);
            BoardScoreEffects.AddPrefab(0, BoardScoreEffectPrefab);
        }

        /// <summary>
        /// Takes back every block on or off the board (their sequences go back with them) and
        /// every score effect still showing.
        /// </summary>
        public void ReturnAllGamePlayBlocks()
        {
            BlocksPoolManager.PushAll();
            BoardScoreEffects.PushAll();
        }
    }
}
