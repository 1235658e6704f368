/*
 * Unplaceable item whose name fits the pattern Hole.Swallow looks up, built through its public
 * (Vector2, string) constructor.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	[UnplaceableAttribute]
	internal class FurEggInHole_Right: Item
	{
		public FurEggInHole_Right(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		FurEggInHole_Right()
			: this(Vector2.Zero, null)
		{
		}
	}
}
