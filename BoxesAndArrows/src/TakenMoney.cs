/*
 * Short-lived item that Money leaves behind to show its pickup animation; it disposes itself in
 * its first SimulationStep1, after the base step.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    [Tile.Unplaceable]
    internal class TakenMoney : Item
    {
        public TakenMoney(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private TakenMoney()
            : this(Vector2.Zero, null)
        {
        }

        protected override void SimulationStep1(GameTime gameTime)
        {
            base.SimulationStep1(gameTime);
            Dispose();
        }
    }
}
