/*
 * Order that only a FurEgg character can carry out; its effect counts as done only once Used is
 * set and the base order's check also passes.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	class EatMushrooms: Order
	{
		public bool Used;

		public EatMushrooms(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		EatMushrooms()
			: this(Vector2.Zero, null)
		{
		}

		public override bool IsExecutableBy(Character character)
		{
			return character is FurEgg;
		}

		public override bool IsEffectDone(TurnDirections turn, MovableItem movableItem)
		{
			return Used && base.IsEffectDone(turn, movableItem);
		}
	}
}
