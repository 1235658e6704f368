/*
 * Item that moves between grid cells and glides there on screen. CurrentPosition is the logical
 * cell, LastPosition the cell at the start of the step and Position the drawn point;
 * SimulationStep0 snaps all three together, and Draw then moves Position toward CurrentPosition.
 */
using System;
using Microsoft.Xna.Framework;

namespace Game
{
    public abstract class MovableItem : Item
    {
        public override Vector2 CurrentPosition
        {
            get
            {
                return base.CurrentPosition;
            }
            set
            {
                var tempPosition = Position;
                base.CurrentPosition = value;
                // NaN means LastPosition was never read; until then the base setter's Position
                // stands, afterwards the drawn point is kept so the move animates.
                if (!float.IsNaN(_lastPosition.X))
                {
                    Position = tempPosition;
                }
            }
        }

        private Vector2 _lastPosition = new Vector2(float.NaN, float.NaN);
        public Vector2 LastPosition
        {
            get
            {
                return float.IsNaN(_lastPosition.X) ? (_lastPosition = CurrentPosition) : _lastPosition;
            }
            set
            {
                _lastPosition = value;
            }
        }

        public MovableItem(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        public override void Draw(GameTime gameTime)
        {
            if (Game.Simulating && LastPosition != CurrentPosition)
            {
                // E.g. from (2,3) to (3,3) at 4 steps per second and a 0.05 s frame, Position
                // gains 0.2 in X; clamping stops it at 3.
                var position = Position
                    + (CurrentPosition - LastPosition) * Game.SimulationStepsPerSecond * (float)gameTime.ElapsedGameTime.TotalSeconds;
                position.X = MathHelper.Clamp(position.X, Math.Min(LastPosition.X, CurrentPosition.X), Math.Max(LastPosition.X, CurrentPosition.X));
                position.Y = MathHelper.Clamp(position.Y, Math.Min(LastPosition.Y, CurrentPosition.Y), Math.Max(LastPosition.Y, CurrentPosition.Y));
                Position = position;
            }
            base.Draw(gameTime);
        }

        protected override void SimulationStep0(GameTime gameTime)
        {
            base.SimulationStep0(gameTime);
            Position = LastPosition = CurrentPosition;
        }

        /// <summary>
        /// Character treats a result different from its own direction as a deflected push and
        /// waits.
        /// </summary>
        public virtual Vector2 GetMoveDirection(Vector2 direction)
        {
            return direction;
        }
    }
}
