using Microsoft.Xna.Framework;

namespace Game
{
	/// <summary>
	/// Marked unplaceable; adds nothing to Item beyond its type.
	/// </summary>
	[UnplaceableAttribute]
	internal class LizardInGateRobotD_Left: Item
	{
		public LizardInGateRobotD_Left(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		/// <summary>
		/// Parameterless form uses Vector2.Zero and a null content folder.
		/// </summary>
		LizardInGateRobotD_Left()
			: this(Vector2.Zero, null)
		{
		}
	}
}
