/*
 * Item marked Tile.Unplaceable that overrides nothing, so it behaves as a plain Item; its private
 * constructor passes a null content folder.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    [Tile.Unplaceable]
    internal class FurEggInGateLizardD_Right : Item
    {
        public FurEggInGateLizardD_Right(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private FurEggInGateLizardD_Right()
            : this(Vector2.Zero, null)
        {
        }
    }
}
