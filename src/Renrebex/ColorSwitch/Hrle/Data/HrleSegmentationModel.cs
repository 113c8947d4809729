/*
 * Holds the user's three optional segmentation targets, which HrleEngine writes into its
 * user-features analytics event.
 */
namespace Renrebex.ColorSwitch.Hrle.Data
{
	/// <summary>
	/// The user's segmentation targets, reported with the user features.
	/// </summary>
	public class HrleSegmentationModel
	{
		/// <summary>
		/// A null target is left out of that event rather than written as a value; End and Duration
		/// are handled the same way.
		/// </summary>
		public double? SegmentHRfactorTargetStart { get; private set; }

		public double? SegmentHRfactorTargetEnd { get; private set; }

		public double? SegmentHRfactorTargetDuration { get; private set; }

		public HrleSegmentationModel(
			double? segmentHRfactorTargetStart,
			double? segmentHRfactorTargetEnd,
			double? segmentHRfactorTargetDuration)
		{
			SegmentHRfactorTargetStart = segmentHRfactorTargetStart;
			SegmentHRfactorTargetEnd = segmentHRfactorTargetEnd;
			SegmentHRfactorTargetDuration = segmentHRfactorTargetDuration;
		}
	}
}
