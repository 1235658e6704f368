/*
 * Gate that only FurEgg characters can pass, subject to Item's own passability check.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    internal class GateFurEggB : GateB<FurEgg>
    {
        public GateFurEggB(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        { }

        private GateFurEggB()
            : this(Vector2.Zero, null)
        { }
    }
}
