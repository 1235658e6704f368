/*
 * Unplaceable item whose name fits the pattern Hole.Swallow looks up, built through its public
 * (Vector2, string) constructor.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	[UnplaceableAttribute]
	internal class FurEggInHole_Up: Item
	{
		public FurEggInHole_Up(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		FurEggInHole_Up()
			: this(Vector2.Zero, null)
		{
		}
	}
}
