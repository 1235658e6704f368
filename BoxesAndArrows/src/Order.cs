/*
 * Base for orders that characters pick up; by default any character may take one and its effect
 * ends at Character's first check.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    public abstract class Order : Item
    {
        public virtual bool IsExecutableBy(Character character)
        {
            return true;
        }

        public Order(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        public virtual bool IsEffectDone(Item.TurnDirections turn, MovableItem movedItem)
        {
            return true;
        }
    }
}
