/*
 * An order that only a Lizard can execute; its effect counts as done only once Used is true and
 * the base check also agrees.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    internal class DestroyCrate : Order
    {
        public bool Used;

        public DestroyCrate(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private DestroyCrate()
            : this(Vector2.Zero, null)
        {
        }

        public override bool IsExecutableBy(Character character)
        {
            return character is Lizard;
        }

        public override bool IsEffectDone(Item.TurnDirections turn, MovableItem movedItem)
        {
            // Both conditions must hold: while Used is false the order is never done, whatever the
            // base reports.
            return Used && base.IsEffectDone(turn, movedItem);
        }
    }
}
