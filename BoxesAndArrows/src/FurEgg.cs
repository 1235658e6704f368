/*
 * Fur egg characters: the abstract base adds nothing to Character, and the four subclasses differ
 * only in the InitialDirection they report, a unit vector along one axis. Down reports +Y, Up -Y,
 * Left -X and Right +X.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    /// <summary>
    /// Abstract, so only one of the directional subclasses below can be instantiated.
    /// </summary>
    public abstract class FurEgg : Character
    {
        public FurEgg(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder)
        {
        }
    }

    public class FurEgg_Down : FurEgg
    {
        /// <summary>
        /// Overrides Character's starting heading; the value is constant and is not affected by
        /// where the egg is placed.
        /// </summary>
        protected override Vector2 InitialDirection
        {
            get
            {
                return Vector2.UnitY;
            }
        }

        public FurEgg_Down(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        /// <summary>
        /// Chains to the public constructor with the zero cell and a null content folder; the other
        /// three subclasses follow the same pattern.
        /// </summary>
        private FurEgg_Down()
            : this(Vector2.Zero, null)
        {
        }
    }

    public class FurEgg_Left : FurEgg
    {
        protected override Vector2 InitialDirection
        {
            get
            {
                return -Vector2.UnitX;
            }
        }

        public FurEgg_Left(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private FurEgg_Left()
            : this(Vector2.Zero, null)
        {
        }
    }

    public class FurEgg_Right : FurEgg
    {
        protected override Vector2 InitialDirection
        {
            get
            {
                return Vector2.UnitX;
            }
        }

        public FurEgg_Right(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private FurEgg_Right()
            : this(Vector2.Zero, null)
        {
        }
    }

    public class FurEgg_Up : FurEgg
    {
        protected override Vector2 InitialDirection
        {
            get
            {
                return -Vector2.UnitY;
            }
        }

        public FurEgg_Up(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private FurEgg_Up()
            : this(Vector2.Zero, null)
        {
        }
    }
}
