namespace Renrebex.ColorSwitch.Hrle.Data
{
	/// <summary>
	/// How the bucket helps once moves were bought: GoodChance (0 to 1) is how likely the next
	/// block is one that can be matched on the board.
	/// </summary>
	public class HrleSaveMeType
	{
		public string Id { get; private set; }

		public float GoodChance { get; private set; }

		public HrleSaveMeType(string id, float goodChance)
		{
			Id = id;
			GoodChance = goodChance;
		}
	}

	/// <summary>
	/// A level's difficulty: GoodChance (0 to 1) is how likely the next bucket block is one that
	/// can be matched on the board; SaveMeType takes over once moves were bought.
	/// </summary>
	public class HrleDifficultyPackage
	{
		public string Id { get; private set; }

		public float GoodChance { get; private set; }

		public HrleSaveMeType SaveMeType { get; private set; }

		public HrleDifficultyPackage(string id, float goodChance, HrleSaveMeType saveMeType)
		{
			Id = id;
			GoodChance = goodChance;
			SaveMeType = saveMeType;
		}
	}

	/// <summary>
	/// A group of players that level entries are made for.
	/// </summary>
	public class HrleSegment
	{
		public string Id { get; private set; }

		public HrleSegment(string id)
		{
			Id = id;
		}
	}
}
