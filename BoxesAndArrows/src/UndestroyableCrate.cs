using Microsoft.Xna.Framework;

namespace Game {
    /// <summary>
    /// A crate that characters push: it moves on only onto a free floor cell.
    /// </summary>
    class UndestroyableCrate : MovableItem {

        public UndestroyableCrate(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        private UndestroyableCrate() : this(Vector2.Zero, null) { }

        /// <summary>
        /// Checks the cell beyond the crate, in the direction from the character to the crate. The
        /// push is allowed only if that cell has at least one tile, no MovableItem and no Item
        /// refusing the character; an empty cell refuses it.
        /// </summary>
        public override bool IsPassable(Character character) {
            bool floor = false;
            foreach (Tile tile in Tile.Tiles[CurrentPosition + GetMoveDirection(CurrentPosition - character.CurrentPosition)]) {
                if (tile is MovableItem || (tile is Item && !((Item)tile).IsPassable(character))) {
                    return false;
                }
                floor = true;
            }
            return floor;
        }

    }

    /// <summary>
    /// A heavy thing characters push like a crate.
    /// </summary>
    class Obstacle : UndestroyableCrate {

        public Obstacle(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        private Obstacle() : this(Vector2.Zero, null) { }

    }
}
