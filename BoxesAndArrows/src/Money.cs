/*
 * Collectable item: when a character triggers it, it spawns a TakenMoney in its cell to play the
 * pickup animation, disposes itself and returns its name.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    internal class Money : Item
    {
        public Money(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private Money()
            : this(Vector2.Zero, null)
        {
        }

        public override string DoEffect(Character character)
        {
            base.DoEffect(character);
            // TakenMoney disposes itself on its next SimulationStep1.
            var item = new TakenMoney(CurrentPosition, ContentFolder);
            item.AnimationSpeed = AnimationSpeed;
            item.SetAnimation(Name + "_DoEffect", 1, 0, 1, false);
            item.SetAnimation(Name + "_DoEffect_" + Item.DirectionName(character.Direction), 1, 0, 1, false);
            Dispose();
            return Name;
        }
    }
}
