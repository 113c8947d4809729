namespace Renrebex.Util
{
	public static class O7Log
	{
		/// <summary>
		/// Logs an error under a tag, with the exception that caused it.
		/// </summary>
		public static void ErrorT(string tag, System.Exception e, string format, params object[] args)
		{
			UnityEngine.Debug.LogError("[" + tag + "] " + string.Format(format, args) + "\n" + e);
		}
	}
}
