/*
 * Hole tile that loses the level when a character stands on it and becomes a filled hole when a
 * crate lands on it. DoEffect sends characters to Swallow and SimulationStep0 runs Fill; both are
 * static so other items can reuse them. Once a CrateInHole shares the position, Swallow does
 * nothing and Fill returns false, so a filled hole no longer swallows.
 */
using Microsoft.Xna.Framework;
using System;
using System.Linq;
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
			Swallow(this, character);
			return null;
		}

		protected override void SimulationStep0(GameTime gameTime)
		{
			base.SimulationStep0(gameTime);
			Fill(this);
		}

		/// <summary>
		/// A character standing on the hole falls in: the level is lost.
		/// </summary>
		internal static void Swallow(Item hole, Character character)
		{
			if (character.CurrentPosition == hole.CurrentPosition && !Tiles[hole.CurrentPosition].Any(tile => tile is CrateInHole))
			{
				hole.Game.Result = GameApp.Results.Lost;

				// Builds the type name by convention: in namespace Game, a character with
				// AnimationBaseName Robot facing a direction DirectionName renders as Left gives
				// Game.RobotInHole_Left; a missing type skips the animation but the loss still
				// stands.
				Type characterType = Type.GetType(hole.GetType().Namespace + "." + character.AnimationBaseName + "In" + typeof(Hole).Name + "_" + DirectionName(character.Direction));
				if (characterType != null && characterType.IsSubclassOf(typeof(Tile)))
				{
					// Needs the public (Vector2, string) constructor each InHole class declares.
					ConstructorInfo characterConstructor = characterType.GetConstructor(new[] { typeof(Vector2), typeof(string) } );
					if (characterConstructor != null)
					{
						Tile characterInHole = characterConstructor.Invoke(new object[] { character.CurrentPosition, hole.ContentFolder } ) as Tile;
						// The fall plays at the hole's animation speed, using the _DoEffect
						// animation named after the same pattern.
						characterInHole.AnimationSpeed = hole.AnimationSpeed;
						characterInHole.SetAnimation(character.AnimationBaseName + "In" + typeof(Hole).Name + "_" + DirectionName(character.Direction) + "_DoEffect");

						// The character is disposed only once its replacement exists; without a
						// matching type or constructor it stays on the board.
						character.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// A crate pushed onto the hole falls in and fills it.
		/// </summary>
		internal static bool Fill(Item hole)
		{
			// Only the first Crate at the position is consumed, and a position already holding
			// CrateInHole is left alone.
			Crate crate = Tiles[hole.CurrentPosition].OfType<Crate>().FirstOrDefault();
			if (crate == null || Tiles[hole.CurrentPosition].Any(tile => tile is CrateInHole))
			{
				return false;
			}
			// Requires a type named Crate + In + hole.Name in the hole's namespace, e.g. Name Hole
			// gives Game.CrateInHole.
			Tile crateInHole = (Tile)Activator.CreateInstance(Type.GetType(hole.GetType().Namespace + "." + typeof(Crate).Name + "In" + hole.Name), hole.CurrentPosition, hole.ContentFolder);
			crateInHole.AnimationSpeed = hole.AnimationSpeed;
			crateInHole.SetAnimation(crateInHole.Name + "_DoEffect");
			crate.Dispose();
			return true;
		}
	}
}
