/*
 * Toggle switch that ignores a character's direct effect and instead, in SimulationStep1, becomes
 * a WeightedWeightSwitch with the same group once any MovableItem shares its position.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	class WeightSwitch: ToggleSwitch
	{
		public WeightSwitch(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		WeightSwitch()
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

			// Skips a switch already gone from Tiles; break stops after one swap since this
			// instance is disposed.
			if (Tiles.Contains(this))
			{
				foreach (Tile tile in Tiles[CurrentPosition])
				{
					if (tile is MovableItem)
					{
						WeightedWeightSwitch switched = new WeightedWeightSwitch(CurrentPosition, ContentFolder);
						switched.AnimationSpeed = AnimationSpeed;
						switched.Group = Group;
						base.Switch();
						switched.SetAnimation(switched.Name + "_DoEffect");

						Dispose();
						break;
					}
				}
			}
		}
	}
}
