/*
 * Arrow items that store a fixed unit direction: the abstract base keeps it read-only and each of
 * the four subclasses passes one axis vector. Down passes +Y, Up -Y, Left -X and Right +X. Each
 * private parameterless constructor builds an arrow at the zero cell with a null content folder.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    /// <summary>
    /// An arrow on the map: a character standing on it may only go on in its <see cref="Direction" />.
    /// </summary>
    public abstract class Diversion : Item
    {
        /// <summary>
        /// Assigned only in the constructor; for the four subclasses shown it is always one of
        /// ±UnitX or ±UnitY.
        /// </summary>
        public readonly Vector2 Direction;

        public Diversion(Vector2 currentPosition, string contentFolder, Vector2 direction)
            : base(currentPosition, contentFolder)
        {
            Direction = direction;
        }
    }

    public class Diversion_Down : Diversion
    {
        public Diversion_Down(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder, Vector2.UnitY) { }

        private Diversion_Down() : this(Vector2.Zero, null) { }
    }

    public class Diversion_Left : Diversion
    {
        public Diversion_Left(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder, -Vector2.UnitX) { }

        private Diversion_Left() : this(Vector2.Zero, null) { }
    }

    public class Diversion_Right : Diversion
    {
        public Diversion_Right(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder, Vector2.UnitX) { }

        private Diversion_Right() : this(Vector2.Zero, null) { }
    }

    public class Diversion_Up : Diversion
    {
        public Diversion_Up(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder, -Vector2.UnitY) { }

        private Diversion_Up() : this(Vector2.Zero, null) { }
    }
}
