using UnityEngine;

namespace Mideno.Common
{
    /// <summary>
    /// Sits on the AssetBundleHub object beside AssetBundleManager; no script calls into it.
    /// </summary>
    public class ABResourceLoader : MonoBehaviour
    {
    }
}
