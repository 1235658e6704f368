using Microsoft.Xna.Framework;

namespace Game
{
    /// <summary>
    /// A cell blocked by a lizard's <see cref="BlockTile" /> order: nobody passes.
    /// </summary>
    internal class BlockedTile : Item
    {
        public BlockedTile(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        /// <summary>
        /// Parameterless form: origin, no content folder.
        /// </summary>
        private BlockedTile()
            : this(Vector2.Zero, null)
        {
        }

        /// <summary>
        /// No character passes, whatever its kind or order.
        /// </summary>
        public override bool IsPassable(Character character)
        {
            return false;
        }
    }
}
