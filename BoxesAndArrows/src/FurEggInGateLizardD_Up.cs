/*
 * Item marked Tile.Unplaceable with no overrides, so every behaviour is Item's; the private
 * constructor uses a zero position and null folder.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    [Tile.Unplaceable]
    internal class FurEggInGateLizardD_Up : Item
    {
        public FurEggInGateLizardD_Up(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private FurEggInGateLizardD_Up()
            : this(Vector2.Zero, null)
        {
        }
    }
}
