/*
 * Tile that exists only to show a destruction animation: it is unplaceable and disposes itself in
 * its first SimulationStep1.
 */
using Microsoft.Xna.Framework;

namespace Game {
    [Tile.Unplaceable]
    class DestroyedCrate : Item {

        public DestroyedCrate(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        private DestroyedCrate() : this(Vector2.Zero, null) { }

        protected override void SimulationStep1(Microsoft.Xna.Framework.GameTime gameTime) {
            base.SimulationStep1(gameTime);
            this.Dispose();
        }

    }
}
