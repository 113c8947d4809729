using Renrebex.Logic;
using UnityEngine;

namespace Renrebex.Audio
{
    /// <summary>
    /// A sound effect: the clip to play.
    /// </summary>
    [System.Serializable]
    public class AudioEventData
    {
        public AudioClip Clip;
    }

    /// <summary>
    /// Plays sound effects. With no audio device the stand-in player's speaker is the console.
    /// </summary>
    public class AudioEventManager : Manager<AudioEventManager>
    {
        /// <summary>
        /// Plays the event's clip once; source is where it sounds from (ignored without 3D sound).
        /// </summary>
        public void PlayOneShot(AudioEventData audioEvent, Transform source) {
            if (audioEvent == null || audioEvent.Clip == null) return;
            Debug.Log("[Audio] " + audioEvent.Clip.name);
        }
    }
}
