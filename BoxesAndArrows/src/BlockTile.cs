/*
 * Order that only a Lizard can take and that places a BlockedTile in the cell behind the lizard.
 * Its first DoEffect call only clears Wait; each later call tries the placement, and IsEffectDone
 * stays false until one succeeds.
 */
using Microsoft.Xna.Framework;

namespace Game
{
    internal class BlockTile : Order
    {
        private bool Used;
        /// <summary>
        /// True until the first DoEffect call, so the call made in the pickup step places nothing.
        /// </summary>
        public bool Wait = true;

        public BlockTile(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
        }

        private BlockTile()
            : this(Vector2.Zero, null)
        {
        }

        public override bool IsExecutableBy(Character character)
        {
            return character is Lizard;
        }

        public override string DoEffect(Character character)
        {
            var result = base.DoEffect(character);
            if (!Wait)
            {
                // Placement needs at least one tile behind and no Item there other than this
                // character; a cell with no tiles at all stays not passable.
                bool passable = false;
                foreach (var tile in Tile.Tiles[character.CurrentPosition - character.Direction])
                {
                    if (tile is Item && tile != character)
                    {
                        passable = false;
                        break;
                    }
                    else
                    {
                        passable = true;
                    }
                }
                if (passable)
                {
                    var BlockedTile = new BlockedTile(character.CurrentPosition - character.Direction, ContentFolder);
                    BlockedTile.AnimationSpeed = character.AnimationSpeed;
                    BlockedTile.SetAnimation(BlockedTile.Name + "_DoEffect", 1, 0, 1, false);
                    Used = true;
                    // Returns the order's name so the character plays its matching animation.
                    result = Name;
                }
            }
            Wait = false;
            return result;
        }

        public override bool IsEffectDone(Item.TurnDirections turn, MovableItem movedItem)
        {
            return Used && base.IsEffectDone(turn, movedItem);
        }
    }
}
