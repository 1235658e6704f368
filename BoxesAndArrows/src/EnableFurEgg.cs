/*
 * Enable specialised to FurEgg; the private parameterless constructor chains with the zero cell
 * and a null content folder.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    internal class EnableFurEgg : Enable<FurEgg>
    {
        public EnableFurEgg(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private EnableFurEgg()
            : this(Vector2.Zero, null)
        {
        }
    }
}
