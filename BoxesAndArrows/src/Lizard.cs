/*
 * Defines the Lizard kind and its four concrete variants, which differ only in the facing
 * Character's constructor applies when a content folder is given. Lizard, as the direct Character
 * subclass, is the kind stored in Available and Active and the one BlockTile and EnableLizard test
 * for.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    public abstract class Lizard : Character
    {
        public Lizard(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder)
        {
        }
    }

    public class Lizard_Down : Lizard
    {
        /// <summary>
        /// Down is positive Y on this grid.
        /// </summary>
        protected override Vector2 InitialDirection
        {
            get
            {
                return Vector2.UnitY;
            }
        }

        public Lizard_Down(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        /// <summary>
        /// With a null content folder Character leaves Direction at zero and skips the initial
        /// facing.
        /// </summary>
        private Lizard_Down()
            : this(Vector2.Zero, null)
        {
        }
    }

    public class Lizard_Left : Lizard
    {
        /// <summary>
        /// Left is negative X.
        /// </summary>
        protected override Vector2 InitialDirection
        {
            get
            {
                return -Vector2.UnitX;
            }
        }

        public Lizard_Left(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private Lizard_Left()
            : this(Vector2.Zero, null)
        {
        }
    }

    public class Lizard_Right : Lizard
    {
        /// <summary>
        /// Right is positive X.
        /// </summary>
        protected override Vector2 InitialDirection
        {
            get
            {
                return Vector2.UnitX;
            }
        }

        public Lizard_Right(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private Lizard_Right()
            : this(Vector2.Zero, null)
        {
        }
    }

    public class Lizard_Up : Lizard
    {
        /// <summary>
        /// Same as Character's default facing, repeated here.
        /// </summary>
        protected override Vector2 InitialDirection
        {
            get
            {
                return -Vector2.UnitY;
            }
        }

        public Lizard_Up(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private Lizard_Up()
            : this(Vector2.Zero, null)
        {
        }
    }
}
