/*
 * Item that adds no behaviour of its own; everything comes from Item.
 */
using Microsoft.Xna.Framework;

namespace Game {
    class OrderReset : Item {

        public OrderReset(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        private OrderReset() : this(Vector2.Zero, null) { }

    }
}
