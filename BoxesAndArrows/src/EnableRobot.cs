/*
 * Enable order whose effect makes robots the moving kind; non-robot characters take it while a
 * robot is present.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    internal class EnableRobot : Enable<Robot>
    {
        public EnableRobot(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private EnableRobot()
            : this(Vector2.Zero, null)
        {
        }
    }
}
