using System;
using Renrebex.Audio;
using UnityEngine;

namespace Renrebex.Logic {
	/// <summary>
	/// Game messages, posted by their hashed id (a combo burst, a reached goal). A message that has
	/// a sound in the table plays it.
	/// </summary>
	public class MessageEventManager : Manager<MessageEventManager> {
		[Serializable]
		public class MessageSound {
			public int MessageId;
			public AudioEventData Sound;
		}

		[SerializeField]
		private MessageSound[] Sounds = new MessageSound[0];

		/// <summary>
		/// The parameters describe the message for its receivers; a sound plays the same for any.
		/// </summary>
		public void Post(int messageId, int param1, int param2 = 0, float value1 = 0f, float value2 = 0f) {
			if (Manager<AudioEventManager>.Instance == null) {
				return;
			}
			foreach (MessageSound messageSound in this.Sounds) {
				if (messageSound.MessageId == messageId) {
					Manager<AudioEventManager>.Instance.PlayOneShot(messageSound.Sound, this.transform);
				}
			}
		}
	}
}
