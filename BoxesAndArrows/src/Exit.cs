using Microsoft.Xna.Framework;

namespace Game
{
	/// <summary>
	/// The way out: a character standing on it leaves the level.
	/// </summary>
	class Exit: Item
	{
		public Exit(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		Exit()
			: this(Vector2.Zero, null)
		{
		}

		public override string DoEffect(Character character)
		{
			base.DoEffect(character);

			// Only a character that has reached the exit cell leaves. The animation name joins the
			// character base name, "In", this name and the direction.
			if (character.CurrentPosition == CurrentPosition)
			{
				SetAnimation(character.AnimationBaseName + "In" + Name + "_" + DirectionName(character.Direction) + "_DoEffect");
				character.Exit();
			}

			return null;
		}
	}
}
