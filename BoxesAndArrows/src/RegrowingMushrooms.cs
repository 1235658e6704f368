/*
 * Mushrooms that a character eats under an EatMushrooms order. The regrowing kind steps its eaten
 * counter once per SimulationStep0 after being eaten and is passable only while the counter is 2.
 * Mushrooms replaces itself with a short-lived EatenMushrooms when eaten. EatenMushrooms disposes
 * itself in its first SimulationStep1.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Game {
    class RegrowingMushrooms : Item {

        /// <summary>
        /// 0 means whole. DoEffect sets it to 1, and then SimulationStep0 moves it to 2 (playing
        /// _Regrowing0), to 3 (playing _Regrowing1), then to 4, which wraps back to 0.
        /// </summary>
        public int eaten = 0;

        public RegrowingMushrooms(Microsoft.Xna.Framework.Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        private RegrowingMushrooms() : this(Vector2.Zero, null) { }

        /// <summary>
        /// Only an adjacent character under an EatMushrooms order gets the special handling; any
        /// other case is decided by the eaten counter alone.
        /// </summary>
        public override bool IsPassable(Character character) {
            if (character.Order is EatMushrooms) {
                if ((character.CurrentPosition - CurrentPosition).LengthSquared() == 1) {
                    // With unit vectors this holds when the mushrooms lie sideways to the
                    // character's facing, for example facing (1,0) with mushrooms at offset (0,1).
                    if (Math.Abs(character.Direction.X) != Math.Abs((CurrentPosition-character.CurrentPosition).X)) {
                        bool otherSideOpen = false;
                        // Checks the cell mirrored on the far side of the character. A cell with
                        // no tiles leaves otherSideOpen false, so it does not count as open.
                        foreach (Tile tile in Tile.Tiles[character.CurrentPosition - (this.CurrentPosition - character.CurrentPosition)]) {
                            otherSideOpen = true;
                            if (tile is RegrowingMushrooms || (tile is Item && !((Item)tile).IsPassable(character))) {
                                otherSideOpen = false;
                                break;
                            }
                        }
                        if (otherSideOpen) {
                            foreach (Tile tile in Tile.Tiles[character.CurrentPosition]) {
                                // A Diversion on the character's own cell pointing at the
                                // mushrooms also keeps the far side closed.
                                if (tile is Diversion && ((Diversion)tile).Direction == this.CurrentPosition - character.CurrentPosition) {
                                    otherSideOpen = false;
                                    break;
                                }
                            }
                        }
                        if (otherSideOpen) {
                            // The mushrooms block the character only when the far side is open.
                            return false;
                        }
                    }
                    return base.IsPassable(character);
                }
            }
            return this.eaten == 2;
        }

        /// <summary>
        /// Marks the mushrooms as eaten, sets the order's Used flag and returns Name. The
        /// animations play only for this exact type, because Mushrooms plays them on its
        /// replacement tile instead.
        /// </summary>
        public override string DoEffect(Character character) {
            string Result = base.DoEffect(character);

            if (character.Order is EatMushrooms) {
                this.eaten = 1;
                ((EatMushrooms)character.Order).Used = true;
                if (GetType() == typeof(RegrowingMushrooms)) {
                    this.SetAnimation(this.Name + "_DoEffect", 1);
                    this.SetAnimation(this.Name + "_DoEffect_" + DirectionName(character.Direction), 1);
                }
                Result = this.Name;
            }

            return Result;
        }

        protected override void SimulationStep0(Microsoft.Xna.Framework.GameTime gameTime) {
            base.SimulationStep0(gameTime);

            // The regrowth cycle runs only for this exact type; Mushrooms is disposed after
            // eating.
            if (GetType() == typeof(RegrowingMushrooms)) {
                if (this.eaten != 0) {
                    this.eaten++;
                    if (this.eaten == 4) {
                        this.eaten = 0;
                    } else {
                        this.SetAnimation(this.Name + "_Regrowing" + (this.eaten - 2), 1);
                    }
                }
            }
        }

    }

    /// <summary>
    /// Mushrooms that do not regrow: the effect spawns an EatenMushrooms carrying the animations
    /// and disposes the original tile.
    /// </summary>
    class Mushrooms : RegrowingMushrooms {

        public Mushrooms(Microsoft.Xna.Framework.Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        private Mushrooms() : this(Vector2.Zero, null) { }

        public override string DoEffect(Character character) {
            string Result = base.DoEffect(character);

            EatenMushrooms eatenMushrooms = new EatenMushrooms(this.CurrentPosition, this.ContentFolder);
            eatenMushrooms.AnimationSpeed = this.AnimationSpeed;
            eatenMushrooms.SetAnimation(this.Name + "_DoEffect", 1);
            eatenMushrooms.SetAnimation(this.Name + "_DoEffect_" + DirectionName(character.Direction), 1);
            this.Dispose();

            return Result;
        }

    }
    /// <summary>
    /// Unplaceable tile that only plays the eating animation, then disposes itself in its first
    /// SimulationStep1.
    /// </summary>
    [Tile.Unplaceable]
    class EatenMushrooms : Item {

        public EatenMushrooms(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        private EatenMushrooms() : this(Vector2.Zero, null) { }

        protected override void SimulationStep1(Microsoft.Xna.Framework.GameTime gameTime) {
            base.SimulationStep1(gameTime);
            this.Dispose();
        }

    }
}
