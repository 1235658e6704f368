/*
 * Orders that turn a character: Turn counts its effect done only when the requested turn equals
 * its TurnDirection and the base order check passes, and TurnAround, TurnLeft and TurnRight each
 * fix that direction.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	public abstract class Turn: Order
	{
		public virtual Item.TurnDirections TurnDirection
		{
			// A subclass that does not override this matches only a None turn.
			get { return Item.TurnDirections.None; }
		}

		public Turn(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		public override bool IsEffectDone(TurnDirections turn, MovableItem movedItem)
		{
			// E.g. a TurnLeft given turn Right returns false without reaching the base check,
			// since && short-circuits.
			return turn == TurnDirection && base.IsEffectDone(turn, movedItem);
		}
	}

	public class TurnAround: Turn
	{
		public override TurnDirections TurnDirection
		{
			get	{	return TurnDirections.Around;	}
		}

		public TurnAround(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		TurnAround()
			: this(Vector2.Zero, null)
		{
		}
	}

	public class TurnLeft: Turn
	{
		public override TurnDirections TurnDirection
		{
			get	{	return TurnDirections.Left;	}
		}

		public TurnLeft(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		TurnLeft()
			: this(Vector2.Zero, null)
		{
		}
	}

	public class TurnRight: Turn
	{
		public override TurnDirections TurnDirection
		{
			get	{	return TurnDirections.Right;	}
		}

		public TurnRight(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		TurnRight()
			: this(Vector2.Zero, null)
		{
		}
	}
}
