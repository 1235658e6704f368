/*
 * A switchable closed hole whose switched counterpart, built anew on each read of SwitchedItem, is
 * a HoleOpen at the current position with the same content folder.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Game
{
	class HoleClosed : SwitchableItem
	{
		public HoleClosed(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

		HoleClosed() : this(Vector2.Zero, null) { }
		public override SwitchableItem SwitchedItem { get { return new HoleOpen(CurrentPosition, ContentFolder); } }
	}
}
