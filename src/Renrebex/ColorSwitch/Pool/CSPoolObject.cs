using UnityEngine;

namespace Renrebex.ColorSwitch.Pool
{
    /// <summary>
    /// An object a CSPool hands out and takes back. It is active while popped and inactive while
    /// it waits in its pool.
    /// </summary>
    public abstract class CSPoolObject : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        internal virtual void OnPoolPop()
        {
            gameObject.SetActive(true);
        }

        internal virtual void OnPoolPush()
        {
            gameObject.SetActive(false);
        }
    }
}
