/*
 * Order that hands movement to kind T: a character of another kind may take it while T is present,
 * and its effect sets Character.Active to T and raises Changed.
 */
using Microsoft.Xna.Framework;
using System;
using System.Linq;

namespace Game
{
    internal abstract class Enable<T> : AlwaysAvailableOrder
        where T : Character
    {
        public static event Action<Character, Type> Changed;

        public Enable(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        public override bool IsExecutableBy(Character character)
        {
            // typeof(T) must be a direct Character subclass, since Available holds only those.
            return !character.GetType().IsSubclassOf(typeof(T)) && Character.Available.Contains(typeof(T));
        }

        public override string DoEffect(Character character)
        {
            Character.Active = typeof(T);
            if (Changed != null)
            {
                Changed(character, Character.Active);
            }
            return base.DoEffect(character);
        }
    }
}
