using System.Collections.Generic;
using Renrebex.Util;
using UnityEngine;

namespace Renrebex.Threading
{
	/// <summary>
	/// Hands actions from any thread to the frame loop of the thread that created the executor
	/// (the engine's main thread). A posted action runs on a later frame, a delayed one once its
	/// delay in game time has passed too.
	/// </summary>
	public class Executor
	{
		private struct Entry
		{
			public System.Action Action;
			public int Frame;
			public float Time;
		}

		private static readonly List<Entry> Entries = new List<Entry>();

		private static Pump FramePump;

		public Executor()
		{
			// A destroyed pump (the engine was reset) compares equal to null: what was posted to
			// the old frame loop is dropped and a new pump is made.
			if (FramePump == null)
			{
				lock (Entries)
				{
					Entries.Clear();
				}
				GameObject go = new GameObject("Executor");
				Object.DontDestroyOnLoad(go);
				FramePump = go.AddComponent<Pump>();
			}
		}

		public void Post(System.Action action)
		{
			PostDelayed(action, 0f);
		}

		public void PostDelayed(System.Action action, float delay)
		{
			lock (Entries)
			{
				Entries.Add(new Entry { Action = action, Frame = UnityEngine.Time.frameCount, Time = UnityEngine.Time.time + delay });
			}
		}

		private class Pump : MonoBehaviour
		{
			private void Update()
			{
				List<Entry> due;
				lock (Entries)
				{
					due = Entries.FindAll(IsDue);
					Entries.RemoveAll(IsDue);
				}
				foreach (Entry entry in due)
				{
					try
					{
						entry.Action();
					}
					catch (System.Exception e)
					{
						O7Log.ErrorT("Executor", e, "Posted action failed");
					}
				}
			}

			private static bool IsDue(Entry entry)
			{
				return entry.Frame < UnityEngine.Time.frameCount && entry.Time <= UnityEngine.Time.time;
			}
		}
	}
}
