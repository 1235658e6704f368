using Microsoft.Xna.Framework;

namespace Game
{
	class HoleOpen : SwitchableItem
	{
		public HoleOpen(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

		HoleOpen() : this(Vector2.Zero, null) { }
		public override SwitchableItem SwitchedItem { get { return new HoleClosed(CurrentPosition, ContentFolder); } }

		public override string DoEffect(Character character)
		{
			base.DoEffect(character);
			Hole.Swallow(this, character);
			return null;
		}
	}
}
