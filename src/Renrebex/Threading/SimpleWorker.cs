using System.Threading;
using Renrebex.Util;

namespace Renrebex.Threading
{
	public static class SimpleWorker
	{
		/// <summary>
		/// Runs the action on a background thread; an exception it throws is logged.
		/// </summary>
		public static void RunAsync(System.Action action)
		{
			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					action();
				}
				catch (System.Exception e)
				{
					O7Log.ErrorT("SimpleWorker", e, "Background work failed");
				}
			});
		}
	}
}
