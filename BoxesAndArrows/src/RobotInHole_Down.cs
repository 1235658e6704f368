/*
 * Unplaceable item whose name fits the pattern Hole.Swallow looks up, built through its public
 * (Vector2, string) constructor.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	[UnplaceableAttribute]
	internal class RobotInHole_Down: Item
	{
		public RobotInHole_Down(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		RobotInHole_Down()
			: this(Vector2.Zero, null)
		{
		}
	}
}
