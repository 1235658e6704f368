/*
 * Unplaceable Item variant for a FurEgg in a GateRobotD facing up; it adds no behaviour.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	[UnplaceableAttribute]
	internal class FurEggInGateRobotD_Up: Item
	{
		public FurEggInGateRobotD_Up(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		FurEggInGateRobotD_Up()
			: this(Vector2.Zero, null)
		{
		}
	}
}
