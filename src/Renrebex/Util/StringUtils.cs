using System.Globalization;

namespace Renrebex.Util
{
	public static class StringUtils
	{
		public static bool HasText(string value)
		{
			return !string.IsNullOrWhiteSpace(value);
		}

		/// <summary>
		/// The number written the same way on every device locale.
		/// </summary>
		public static string ToUniString(this int value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}
	}
}
