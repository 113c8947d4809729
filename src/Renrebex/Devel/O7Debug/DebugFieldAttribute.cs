using System;

namespace Renrebex.Devel.O7Debug {
	/// <summary>
	/// Marks a static field as a switch of the development debug menu, under the given label.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class DebugFieldAttribute : Attribute {
		public DebugFieldAttribute(string label) {
		}
	}
}
