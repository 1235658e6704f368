/*
 * Enable order whose effect makes lizards the moving kind; non-lizard characters take it while a
 * lizard is present.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    internal class EnableLizard : Enable<Lizard>
    {
        public EnableLizard(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private EnableLizard()
            : this(Vector2.Zero, null)
        {
        }
    }
}
