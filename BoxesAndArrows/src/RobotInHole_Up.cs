/*
 * Unplaceable item whose name fits the pattern Hole.Swallow looks up, built through its (Vector2,
 * string) constructor.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	[UnplaceableAttribute]
	internal class RobotInHole_Up: Item
	{
		public RobotInHole_Up(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		RobotInHole_Up()
			: this(Vector2.Zero, null)
		{
		}
	}
}
