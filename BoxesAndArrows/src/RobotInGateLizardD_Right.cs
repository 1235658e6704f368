/*
 * Plain Item subclass marked Tile.Unplaceable; it overrides nothing, and its private constructor
 * chains with a null content folder.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    [Tile.Unplaceable]
    internal class RobotInGateLizardD_Right : Item
    {
        public RobotInGateLizardD_Right(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private RobotInGateLizardD_Right()
            : this(Vector2.Zero, null)
        {
        }
    }
}
