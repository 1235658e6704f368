/*
 * Item marked Tile.Unplaceable with no overrides, so all its behaviour is Item's; the private
 * constructor uses a zero position and null folder.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    [Tile.Unplaceable]
    internal class RobotInGateLizardD_Left : Item
    {
        public RobotInGateLizardD_Left(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private RobotInGateLizardD_Left()
            : this(Vector2.Zero, null)
        {
        }
    }
}
