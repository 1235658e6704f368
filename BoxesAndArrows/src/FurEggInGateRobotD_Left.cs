/*
 * Unplaceable Item variant for a FurEgg in a GateRobotD facing left; it adds no behaviour of its
 * own.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	[UnplaceableAttribute]
	internal class FurEggInGateRobotD_Left: Item
	{
		public FurEggInGateRobotD_Left(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		FurEggInGateRobotD_Left()
			: this(Vector2.Zero, null)
		{
		}
	}
}
