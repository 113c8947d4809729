using System.Collections.Generic;
using UnityEngine;

namespace SG
{
    /// <summary>
    /// How an empty pool grows: by one object, or by as many as it already holds.
    /// </summary>
    public enum PoolInflationType
    {
        INCREMENT,
        DOUBLE
    }

    /// <summary>
    /// Object pools keyed by prefab name (a Resources path), kept on one object that survives
    /// scene loads. Pooled objects are inactive children of the pool's root object.
    /// </summary>
    [DisallowMultipleComponent]
    public class ResourceManager : MonoBehaviour
    {
        private Dictionary<string, Pool> poolDict = new Dictionary<string, Pool>();

        private static ResourceManager mInstance = null;
        public static ResourceManager Instance
        {
            get
            {
                if (mInstance == null)
                {
                    GameObject go = new GameObject("ResourceManager");
                    mInstance = go.AddComponent<ResourceManager>();
                    DontDestroyOnLoad(go);
                }
                return mInstance;
            }
        }

        /// <summary>
        /// Creates the pool once per name with size objects (at least one).
        /// </summary>
        public void InitPool(string poolName, int size, PoolInflationType type)
        {
            if (poolDict.ContainsKey(poolName)) return;
            GameObject prefab = Resources.Load<GameObject>(poolName);
            if (prefab == null)
            {
                Debug.LogError("[ResourceManager] Invalid prefab name for pooling: " + poolName);
                return;
            }
            poolDict[poolName] = new Pool(poolName, prefab, gameObject, size, type);
        }

        /// <summary>
        /// Gives an active object from the pool, or null when no such pool exists.
        /// </summary>
        public GameObject GetObjectFromPool(string poolName)
        {
            Pool pool;
            if (!poolDict.TryGetValue(poolName, out pool))
            {
                Debug.LogError("[ResourceManager] Invalid pool name specified: " + poolName);
                return null;
            }
            return pool.NextAvailableObject();
        }

        public void ReturnObjectToPool(GameObject go)
        {
            PoolObject po = go.GetComponent<PoolObject>();
            Pool pool;
            if (po == null || !poolDict.TryGetValue(po.poolName, out pool))
            {
                Debug.LogWarning("[ResourceManager] Not a pooled object: " + go.name);
                return;
            }
            pool.ReturnObjectToPool(po);
        }

        private class Pool
        {
            private Stack<PoolObject> availableObjStack = new Stack<PoolObject>();
            private GameObject rootObj;
            private PoolInflationType inflationType;
            private string poolName;
            private int objectsInUse = 0;

            public Pool(string poolName, GameObject prefab, GameObject rootPoolObj, int initialCount, PoolInflationType type)
            {
                this.poolName = poolName;
                inflationType = type;
                rootObj = new GameObject(poolName + "Pool");
                rootObj.transform.SetParent(rootPoolObj.transform, false);

                // The first copy stays in the stack as the template for growing the pool.
                GameObject go = Object.Instantiate(prefab);
                PoolObject po = go.GetComponent<PoolObject>();
                if (po == null) po = go.AddComponent<PoolObject>();
                po.poolName = poolName;
                AddObjectToPool(po);
                PopulatePool(Mathf.Max(initialCount, 1));
            }

            private void AddObjectToPool(PoolObject po)
            {
                po.gameObject.SetActive(false);
                po.gameObject.name = poolName;
                po.isPooled = true;
                po.transform.SetParent(rootObj.transform, false);
                availableObjStack.Push(po);
            }

            private void PopulatePool(int count)
            {
                for (int i = 0; i < count; i++)
                {
                    AddObjectToPool(Object.Instantiate(availableObjStack.Peek().gameObject).GetComponent<PoolObject>());
                }
            }

            /// <summary>
            /// The last object in the stack is never handed out; when only it is left the pool
            /// grows first.
            /// </summary>
            public GameObject NextAvailableObject()
            {
                if (availableObjStack.Count <= 1)
                {
                    PopulatePool(inflationType == PoolInflationType.INCREMENT ? 1 : availableObjStack.Count + objectsInUse);
                }
                PoolObject po = availableObjStack.Pop();
                objectsInUse++;
                po.isPooled = false;
                po.gameObject.SetActive(true);
                return po.gameObject;
            }

            public void ReturnObjectToPool(PoolObject po)
            {
                if (po.isPooled)
                {
                    Debug.LogWarning(po.gameObject.name + " is already in pool");
                    return;
                }
                objectsInUse--;
                AddObjectToPool(po);
            }
        }
    }
}
