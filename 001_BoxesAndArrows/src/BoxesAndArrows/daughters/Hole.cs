using Microsoft.Xna.Framework;
using System;
using System.Reflection;

namespace Game
{
	class Hole: Item
	{
		public Hole(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		Hole()
			: this(Vector2.Zero, null)
		{
		}

		public override string DoEffect(Character character)
		{
			base.DoEffect(character);

			if (character.CurrentPosition == CurrentPosition)
			{
				Game.Result = GameApp.Results.Lost;

				Type characterType = Type.GetType(GetType().Namespace + "." + character.AnimationBaseName + "In" + Name + "_" + DirectionName(character.Direction));
				if (characterType != null && characterType.IsSubclassOf(typeof(Tile)))
				{
					ConstructorInfo characterConstructor = characterType.GetConstructor(new[] { typeof(Vector2), typeof(string) } );
					if (characterConstructor != null)
					{
						Tile characterInALoop = characterConstructor.Invoke(new object[] { character.CurrentPosition, ContentFolder } ) as Tile;
						characterInALoop.AnimationSpeed = AnimationSpeed;
						characterInALoop.SetAnimation(character.AnimationBaseName + "In" + Name + "_" + DirectionName(character.Direction) + "_DoEffect");

						character.Dispose();
					}
				}
			}

			return null;
		}
	}
}
