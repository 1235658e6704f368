/*
 * Item marked Tile.Unplaceable that overrides nothing and so behaves as a plain Item; the private
 * constructor passes a null content folder.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    [Tile.Unplaceable]
    internal class RobotInGateLizardD_Down : Item
    {
        public RobotInGateLizardD_Down(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private RobotInGateLizardD_Down()
            : this(Vector2.Zero, null)
        {
        }
    }
}
