/*
 * Crate that a character under a DestroyCrate order can break from a neighbouring tile. Breaking
 * it replaces the crate with two short-lived DestroyedCrate tiles that play the destruction
 * animations, then disposes the crate. In every other case passability and effect fall back to
 * UndestroyableCrate.
 */
using System.Linq;
using Game;

namespace Game {
    class Crate : UndestroyableCrate {

        public Crate(Microsoft.Xna.Framework.Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        private Crate() : this(Microsoft.Xna.Framework.Vector2.Zero, null) { }

        public override bool IsPassable(Character character) {
            // A squared distance of exactly 1 means the character is one unit away along an axis;
            // a diagonal neighbour gives 2 and is excluded.
            return (character.Order is DestroyCrate && (character.CurrentPosition - CurrentPosition).LengthSquared() == 1) ||
                   base.IsPassable(character);
        }

        public override string DoEffect(Character character) {
            string Result = base.DoEffect(character);

            if (character.Order is DestroyCrate) {
                ((DestroyCrate)character.Order).Used = true;
                // Both tiles copy this crate's AnimationSpeed; one plays the generic DoEffect
                // animation and the other the variant for the character's facing direction.
                new DestroyedCrate(this.CurrentPosition, this.ContentFolder) {
                    AnimationSpeed = this.AnimationSpeed
                }.SetAnimation(typeof(DestroyCrate).Name + "_DoEffect", 1);
                new DestroyedCrate(this.CurrentPosition, this.ContentFolder) {
                    AnimationSpeed = this.AnimationSpeed
                }.SetAnimation(typeof(DestroyCrate).Name + "_DoEffect_" + DirectionName(character.Direction), 1);
                this.Dispose();
                // The result becomes the order's type name instead of whatever the base effect
                // returned.
                Result = typeof(DestroyCrate).Name;
            }

            return Result;
        }

    }
}
