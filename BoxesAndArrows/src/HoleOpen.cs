/*
 * An open hole: it switches to a new HoleClosed at the same cell and content folder, passes a
 * character that triggers it to Hole.Swallow, and calls Hole.Fill on every step.
 */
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

		protected override void SimulationStep0(GameTime gameTime)
		{
			base.SimulationStep0(gameTime);
			if (Hole.Fill(this))
			{
				// Only when Fill returns true, plays this tile's animation named with the Crate
				// type and DoEffect.
				SetAnimation(Name + "_" + typeof(Crate).Name + "_DoEffect");
			}
		}
	}
}
