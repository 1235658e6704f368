using Microsoft.Xna.Framework;
using System;

namespace Game
{
	/// <summary>
	/// A weight switch held down by a movable item; it springs back, switching its group again, once its cell is empty.
	/// </summary>
	[UnplaceableAttribute]
	class WeightedWeightSwitch: CommonSwitch
	{
		public override GroupedItem SwitchedSwitch
		{
			get {return new WeightSwitch(CurrentPosition, ContentFolder);}
		}

		public override Type SwitchedSwitchType
		{
			get { return typeof(WeightSwitch); }
		}

		public WeightedWeightSwitch(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		WeightedWeightSwitch()
			: this(Vector2.Zero, null)
		{
		}

		public override string DoEffect(Character character)
		{
			return null;
		}

		protected override void SimulationStep1(GameTime gameTime)
		{
			base.SimulationStep1(gameTime);

			// Does nothing once this tile is no longer in Tiles.
			if (Tiles.Contains(this))
			{
				foreach (Tile tile in Tiles[CurrentPosition])
				{
					if (tile is MovableItem)
					{
						return;
					}
				}
				// Any MovableItem on the cell keeps it down; otherwise it switches itself once
				// more.
				SwitchSelf();
			}
		}
	}
}
