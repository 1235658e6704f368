/*
 * Unplaceable item whose name fits the pattern Hole.Swallow looks up, built through its public
 * (Vector2, string) constructor.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	[UnplaceableAttribute]
	internal class RobotInHole_Right: Item
	{
		public RobotInHole_Right(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		RobotInHole_Right()
			: this(Vector2.Zero, null)
		{
		}
	}
}
