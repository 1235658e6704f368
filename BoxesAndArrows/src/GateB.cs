/*
 * Gate that blocks every character except those of kind T, which still need Item's own IsPassable
 * to allow them.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    internal abstract class GateB<T> : Item
        where T : Character
    {
        public GateB(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        public override bool IsPassable(Character character)
        {
            return character.GetType().IsSubclassOf(typeof(T)) && base.IsPassable(character);
        }
    }
}
