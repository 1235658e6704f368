/*
 * Unplaceable grouped item with no behaviour beyond GroupedItem; its constructors only forward
 * position and content folder.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	[UnplaceableAttribute]
	internal class SwitchedSwitch: GroupedItem
	{
		public SwitchedSwitch(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		SwitchedSwitch()
			: this(Vector2.Zero, null)
		{
		}
	}
}
