namespace Renrebex.Util
{
	/// <summary>
	/// Two values kept together, e.g. a goal's progress and what is still missing.
	/// </summary>
	public class Pair<TFirst, TSecond>
	{
		public TFirst First { get; private set; }

		public TSecond Second { get; private set; }

		public Pair(TFirst first, TSecond second)
		{
			First = first;
			Second = second;
		}
	}
}
