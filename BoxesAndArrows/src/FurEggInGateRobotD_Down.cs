/*
 * Unplaceable Item variant for a FurEgg in a GateRobotD facing down; it adds no behaviour of its
 * own.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	[UnplaceableAttribute]
	internal class FurEggInGateRobotD_Down: Item
	{
		public FurEggInGateRobotD_Down(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		FurEggInGateRobotD_Down()
			: this(Vector2.Zero, null)
		{
		}
	}
}
