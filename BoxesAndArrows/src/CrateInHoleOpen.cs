/*
 * A CrateInHole subtype with no behaviour of its own; like its base, it is marked unplaceable.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	[UnplaceableAttribute]
	internal class CrateInHoleOpen: CrateInHole
	{
		public CrateInHoleOpen(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		CrateInHoleOpen()
			: this(Vector2.Zero, null)
		{
		}
	}
}
