/*
 * Forwards method calls to the Android activity that hosts the game through one lazily created
 * shared instance, which looks the activity up from UnityPlayer on the first call.
 */
using UnityEngine;

namespace Mideno.Common
{
    /// <summary>
    /// Calls methods of the Android activity that hosts the game.
    /// </summary>
    public class AndroidManager
    {
        private static AndroidManager _instance;
        public static AndroidManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AndroidManager();
                }
                return _instance;
            }
        }

        private AndroidJavaObject _activity;

        public void ActivityCall(string methodName, params object[] args)
        {
            if (_activity == null)
            {
                // Looked up only once; later calls reuse the cached activity object.
                _activity = new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity");
            }
            _activity.Call(methodName, args);
        }
    }
}
