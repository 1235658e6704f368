/*
 * Abstract Order subclass that adds nothing; constructor arguments pass straight through to Order.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    internal abstract class AlwaysAvailableOrder : Order
    {
        public AlwaysAvailableOrder(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        { }
    }
}
