using Microsoft.Xna.Framework;

namespace Game
{
	/// <summary>
	/// A crate fallen into a hole: it fills the hole, which swallows no more and can be crossed.
	/// </summary>
	[UnplaceableAttribute]
	internal class CrateInHole: Item
	{
		public CrateInHole(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		/// <summary>
		/// Parameterless constructor: places the item at the origin with no content folder.
		/// </summary>
		CrateInHole()
			: this(Vector2.Zero, null)
		{
		}
	}
}
