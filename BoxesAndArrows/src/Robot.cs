/*
 * Robot characters differ only in their starting facing. Each of the four concrete subclasses
 * returns one unit vector as InitialDirection, with positive Y pointing down, so Down is +UnitY
 * and Up is -UnitY. Every subclass also has a private parameterless constructor that passes
 * Vector2.Zero and a null content folder to the public constructor.
 */
using Microsoft.Xna.Framework;
using Game;

namespace Game
{
    /// <summary>
    /// Abstract, so only a subclass that picks a direction can be created.
    /// </summary>
    public abstract class Robot : Character
    {
        public Robot(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }
    }

    public class Robot_Down : Robot
    {
        public Robot_Down(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private Robot_Down() : this(Vector2.Zero, null) { }

        /// <summary>
        /// Down is +Y.
        /// </summary>
        protected override Vector2 InitialDirection { get { return Vector2.UnitY; } }
    }

    public class Robot_Left : Robot
    {
        public Robot_Left(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private Robot_Left() : this(Vector2.Zero, null) { }

        /// <summary>
        /// Left is -X.
        /// </summary>
        protected override Vector2 InitialDirection { get { return -Vector2.UnitX; } }
    }

    public class Robot_Right : Robot
    {
        public Robot_Right(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private Robot_Right() : this(Vector2.Zero, null) { }

        /// <summary>
        /// Right is +X.
        /// </summary>
        protected override Vector2 InitialDirection { get { return Vector2.UnitX; } }
    }

    public class Robot_Up : Robot
    {
        public Robot_Up(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private Robot_Up() : this(Vector2.Zero, null) { }

        /// <summary>
        /// Up is -Y, since Y grows downward.
        /// </summary>
        protected override Vector2 InitialDirection { get { return -Vector2.UnitY; } }
    }
}
