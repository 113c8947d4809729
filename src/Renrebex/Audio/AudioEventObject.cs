using Renrebex.Logic;
using UnityEngine;

namespace Renrebex.Audio
{
    /// <summary>
    /// A sound placed in the scene: Play sounds its event from this object.
    /// </summary>
    public class AudioEventObject : MonoBehaviour
    {
        [SerializeField]
        private AudioEventData AudioEvent;

        public void Play()
        {
            Manager<AudioEventManager>.Instance.PlayOneShot(AudioEvent, transform);
        }
    }
}
