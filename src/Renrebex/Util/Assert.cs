namespace Renrebex.Util
{
	/// <summary>
	/// Checks of conditions the code relies on; a failed check throws with its message.
	/// </summary>
	public static class Assert
	{
		public static void IsTrue(bool condition, string message = "Assertion failed")
		{
			if (!condition)
			{
				throw new System.InvalidOperationException(message);
			}
		}

		/// <summary>
		/// name says what was expected; a format with its arguments adds detail.
		/// </summary>
		public static void NotNull(object value, string name, string format = null, params object[] args)
		{
			// Engine objects that were destroyed count as null too.
			if (value == null || (value is UnityEngine.Object && !(UnityEngine.Object)value))
			{
				IsTrue(false, format == null ? name : name + ": " + string.Format(format, args));
			}
		}
	}
}
