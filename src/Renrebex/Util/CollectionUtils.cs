/*
 * Treats a null collection the same as one with no items.
 */
namespace Renrebex.Util
{
	public static class CollectionUtils
	{
		public static bool IsEmpty(System.Collections.ICollection collection)
		{
			return collection == null || collection.Count == 0;
		}
	}
}
