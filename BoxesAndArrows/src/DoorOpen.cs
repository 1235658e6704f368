/*
 * Open door that, when switched, is replaced by a new closed door at the same position and content
 * folder.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	class DoorOpen: SwitchableItem
	{
		public DoorOpen(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		DoorOpen()
			: this(Vector2.Zero, null)
		{
		}

		public override SwitchableItem SwitchedItem
		{
			get {return new DoorClosed(CurrentPosition, ContentFolder);}
		}
	}
}
