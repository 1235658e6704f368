/*
 * Item marked Tile.Unplaceable that adds no behaviour to Item; its private constructor chains with
 * zero position and a null folder.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    [Tile.Unplaceable]
    internal class RobotInGateLizardD_Up : Item
    {
        public RobotInGateLizardD_Up(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private RobotInGateLizardD_Up()
            : this(Vector2.Zero, null)
        {
        }
    }
}
