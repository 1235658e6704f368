/*
 * Unplaceable item whose name fits the pattern Hole.Swallow looks up, built through its public
 * (Vector2, string) constructor.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	[UnplaceableAttribute]
	internal class FurEggInHole_Down: Item
	{
		public FurEggInHole_Down(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		FurEggInHole_Down()
			: this(Vector2.Zero, null)
		{
		}
	}
}
