/*
 * Unplaceable Item variant for a FurEgg in a GateRobotD facing right; it adds no behaviour of its
 * own.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	[UnplaceableAttribute]
	internal class FurEggInGateRobotD_Right: Item
	{
		public FurEggInGateRobotD_Right(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		FurEggInGateRobotD_Right()
			: this(Vector2.Zero, null)
		{
		}
	}
}
