/*
 * Moves characters across the tile grid one cell per simulation step, applying the orders they
 * pick up and the items they meet. Each SimulationStep1 registers the character's kind (its direct
 * Character subclass) in the shared Available list, lets a held order act, picks up a new order,
 * triggers items in its own cell, then chooses a direction and walks, pushes or stops. Static
 * Active selects which kind may move, and Exit hands control to the first remaining kind or
 * decides the game. Order changes are reported through OrderChange and shown by a half-scale
 * sprite that follows Position.
 */
using System;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Game
{
    public abstract class Character : MovableItem
    {
        /// <summary>
        /// Name with its last underscore part removed, e.g. a Name of "Lizard_Down" gives "Lizard";
        /// every animation key this class builds starts with it.
        /// </summary>
        public readonly string AnimationBaseName;

        private Order _order;
        /// <summary>
        /// Setting a different order disposes the old sprite and creates a new one. OrderChange
        /// fires with the old order's type and sprite only when an order is replaced by another or
        /// cleared while orderReset is set, and fires with (null or typeof(object), this) when a
        /// new order arrives, typeof(object) marking that a replacement was just reported. Plain
        /// clears, as when an effect is done, raise nothing.
        /// </summary>
        public Order Order
        {
            get
            {
                return _order;
            }
            set
            {
                if (Order != value)
                {
                    Type replacedMarker = null;
                    if (Order != null)
                    {
                        if (value != null || orderReset)
                        {
                            if (OrderChange != null)
                            {
                                replacedMarker = typeof(object);
                                // Raised before the old sprite is disposed, so handlers still
                                // receive a live sprite.
                                OrderChange(Order.GetType(), orderSprite);
                            }
                        }
                    }
                    _order = value;
                    if (orderSprite != null)
                    {
                        orderSprite.Dispose();
                        orderSprite = null;
                    }
                    if (Order != null)
                    {
                        if (OrderChange != null)
                        {
                            OrderChange(replacedMarker, this);
                        }
                        // Shows the held order at half the order's own scale with a fixed draw
                        // order.
                        orderSprite = new Particle(Order.Name, Order.ContentFolder);
                        orderSprite.Scale = .5f * Order.Scale;
                        orderSprite.DrawOrder = 8388736;
                    }
                }
            }
        }

        /// <summary>
        /// Icon of the held order; null whenever Order is null.
        /// </summary>
        private Particle orderSprite;
        /// <summary>
        /// Set only around an Order = null assignment so that this clear is reported through
        /// OrderChange.
        /// </summary>
        private bool orderReset;
        /// <summary>
        /// True when this character's latest step found no open direction; SimulationStep1 reads it
        /// on every active character to detect a stalemate.
        /// </summary>
        private bool blocked;

        /// <summary>
        /// Raised by the Order setter; see there for the argument pairs.
        /// </summary>
        public static event Action<Type, Particle> OrderChange;

        static Character()
        {
            // Available wraps this list read-only, so it reflects every later Add, Remove and
            // Clear.
            available = new List<Type>();
            Available = available.AsReadOnly();
        }

        /// <summary>
        /// Facing applied by the constructor when a content folder is given; up (negative Y) unless
        /// overridden.
        /// </summary>
        protected virtual Vector2 InitialDirection
        {
            get
            {
                return -Vector2.UnitY;
            }
        }
        /// <summary>
        /// Unit step of the current facing; stays zero for instances built without a content
        /// folder.
        /// </summary>
        public Vector2 Direction = Vector2.Zero;

        public Character(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder)
        {
            // Each new character empties the shared kind list; SimulationStep1 refills it from the
            // characters that keep stepping.
            available.Clear();
            // Instances built with a null content folder keep Direction at zero and the inherited
            // UpdateOrder.
            if (contentFolder != null)
            {
                // Idle characters use -1; SimulationStep1 sets -2 while the character acts.
                UpdateOrder = -1;
                Direction = InitialDirection;
            }
            AnimationBaseName = Name;
            int i = AnimationBaseName.LastIndexOf('_');
            // A Name without an underscore is kept whole.
            if (i != -1)
            {
                AnimationBaseName = AnimationBaseName.Substring(0, i);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Removes this kind even if other characters of it remain; their next SimulationStep1
            // adds it back.
            available.Remove(GetType().BaseType);
            // Clearing without orderReset disposes the sprite but raises no OrderChange.
            Order = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// In Reverse and Pathfinder modes, leaving while still holding an order loses the game and
        /// the character stays on the board.
        /// </summary>
        public void Exit()
        {
            if (Game.GameMode == GameApp.GameModes.Reverse || Game.GameMode == GameApp.GameModes.Pathfinder)
            {
                if (Order != null)
                {
                    Game.Result = GameApp.Results.Lost;
                    return;
                }
            }
            // orderReset makes this clear raise OrderChange for the dropped order.
            orderReset = true;
            Order = null;
            orderReset = false;
            Dispose();
            // Scans Tile.Tiles after Dispose for the characters that remain.
            var characters = new List<Character>();
            foreach (var tile in Tile.Tiles)
            {
                if (tile is Character)
                {
                    characters.Add((Character)tile);
                }
            }
            if (characters.Count > 0)
            {
                // Ordinal sort on AnimationBaseName picks the next kind deterministically, e.g.
                // base names "Robot" and "Lizard" give "Lizard".
                characters.Sort((Character a, Character b) => string.CompareOrdinal(a.AnimationBaseName, b.AnimationBaseName));
                var type = characters[0].GetType();
                // Walks up from the concrete class (such as Lizard_Down) to the direct Character
                // subclass (Lizard), which is what Active and Available hold.
                while (type.BaseType != typeof(Character))
                {
                    type = type.BaseType;
                }
                Active = type;
            }
            else
            {
                // With no characters left, Reverse and Pathfinder also require that no order tile
                // remains; otherwise the level is won.
                if (Game.GameMode == GameApp.GameModes.Reverse || Game.GameMode == GameApp.GameModes.Pathfinder)
                {
                    foreach(var tile in Tile.Tiles)
                    {
                        if (tile is Order)
                        {
                            Game.Result = GameApp.Results.Lost;
                            return;
                        }
                    }
                }
                Game.Result = GameApp.Results.Won;
            }
        }

        private bool _isWaiting;
        /// <summary>
        /// True after a step in which the character stayed put because a pushed item went sideways,
        /// or because it was no longer in Tile.Tiles.
        /// </summary>
        public bool IsWaiting
        {
            get
            {
                return _isWaiting;
            }
            set
            {
                _isWaiting = value;
            }
        }

        /// <summary>
        /// Kinds (direct Character subclasses) that took a SimulationStep1 since the last character
        /// was constructed; Enable orders check it.
        /// </summary>
        public static ReadOnlyCollection<Type> Available;
        private static List<Type> available;
        /// <summary>
        /// Kind allowed to act; null lets every kind act. Set by Exit and by Enable orders.
        /// </summary>
        public static Type Active;

        /// <summary>
        /// Characters never share a cell with one another.
        /// </summary>
        public override bool IsPassable(Character character)
        {
            return false;
        }

        /// <summary>
        /// result carries the name of an effect whose animation started this step; while it is
        /// non-empty the character does not move.
        /// </summary>
        protected override void SimulationStep1(GameTime gameTime)
        {
            base.SimulationStep1(gameTime);
            // Registers the kind, not the concrete class, so Lizard_Up and Lizard_Down count as
            // one entry.
            if (!available.Contains(GetType().BaseType))
            {
                available.Add(GetType().BaseType);
            }
            var isWaiting = false;
            // Only the active kind acts; other kinds fall to the idle branch at the end.
            if (Active == null || GetType().IsSubclassOf(Active))
            {
                UpdateOrder = -2;
                var result = (string)null;
                // A held BlockTile is dropped on an OrderReset cell before it can act, and the
                // drop is reported through OrderChange.
                if (Order is BlockTile)
                {
                    foreach (var tile in Tile.Tiles[CurrentPosition])
                    {
                        if (tile is OrderReset)
                        {
                            orderReset = true;
                            Order = null;
                            orderReset = false;
                            break;
                        }
                    }
                }
                if (Order != null)
                {
                    result = Order.DoEffect(this);
                    // Checked with None and no moved item, so orders that wait for a turn or a
                    // push are not done here.
                    if (Order.IsEffectDone(TurnDirections.None, null))
                    {
                        Order = null;
                    }
                    if (!string.IsNullOrEmpty(result))
                    {
                        // A missing animation (SetAnimation returns false) clears result, so the
                        // character still goes on to move this step.
                        if (!SetAnimation(AnimationBaseName + "_" + result + "_" + DirectionName(Direction), 1, 0, 1, true))
                        {
                            result = null;
                        }
                    }
                }
                if (string.IsNullOrEmpty(result))
                {
                    var turn = TurnDirections.None;
                    var intent = new List<Item>();
                    var executableOrders = new List<Order>();
                    Diversion diversion = null;
                    foreach (var tile in Tile.Tiles[CurrentPosition])
                    {
                        // Orders go to executableOrders if this character may take them; every
                        // other item goes to intent, and the last Diversion seen is remembered.
                        if (tile != this && tile is Item)
                        {
                            if (tile is Order)
                            {
                                if (((Order)tile).IsExecutableBy(this))
                                {
                                    executableOrders.Add((Order)tile);
                                }
                            }
                            else
                            {
                                intent.Add((Item)tile);
                                if (tile is Diversion)
                                {
                                    diversion = (Diversion)tile;
                                }
                            }
                        }
                    }
                    // Takes only the first executable order in the cell and disposes its tile; the
                    // held Order keeps the object.
                    foreach (var executableOrder in executableOrders)
                    {
                        if (Game.GameMode == GameApp.GameModes.Reverse || Game.GameMode == GameApp.GameModes.Pathfinder)
                        {
                            // Picking up while already holding an order loses in these modes, but
                            // the pickup still happens.
                            if (Order != null)
                            {
                                Game.Result = GameApp.Results.Lost;
                            }
                        }
                        Order = executableOrder;
                        executableOrder.Dispose();
                        break;
                    }
                    // Items in the cell act in order; a later effect whose animation exists
                    // overwrites result.
                    foreach (var tile in intent)
                    {
                        // An OrderReset clears the held order, reported through OrderChange,
                        // before its own effect runs.
                        if (tile is OrderReset)
                        {
                            orderReset = true;
                            Order = null;
                            orderReset = false;
                        }
                        var effect = tile.DoEffect(this);
                        if (!string.IsNullOrEmpty(effect))
                        {
                            if (SetAnimation(AnimationBaseName + "_" + effect + "_" + DirectionName(Direction), 1, 0, 1, true))
                            {
                                result = effect;
                            }
                        }
                    }
                    if (Order != null)
                    {
                        // Turn orders only steer the choice below; other held orders act once more
                        // here, e.g. BlockTile's first call just clears its Wait flag.
                        if (Order is Turn)
                        {
                            turn = ((Turn)Order).TurnDirection;
                        }
                        else
                        {
                            Order.DoEffect(this);
                        }
                    }
                    // Active may have changed during this step (an Enable order sets it); a
                    // character no longer active drops its order without an event and idles.
                    if (Active != null && !GetType().IsSubclassOf(Active))
                    {
                        Order = null;
                        UpdateOrder = -1;
                        SetAnimation(AnimationBaseName + "_" + DirectionName(Direction) + "_Idle", 1, 0, 1, true);
                        if (Animation != AnimationBaseName + "_" + DirectionName(Direction) + "_Idle")
                        {
                            SetAnimation(null, 0, 0, 0, false);
                        }
                    }
                    else if (Tile.Tiles.Contains(this))
                    {
                        // A character removed from Tile.Tiles earlier in the step skips all this
                        // and only marks itself waiting.
                        if (string.IsNullOrEmpty(result))
                        {
                            // Entry i describes turning (TurnDirections)i from Direction: Key is
                            // the new direction, or Vector2.Zero when blocked, and Value holds the
                            // passable items found there.
                            var whereToGo = new KeyValuePair<Vector2, List<Item>>[4];
                            for (var i = 0; i < 4; i++)
                            {
                                whereToGo[i] = new KeyValuePair<Vector2, List<Item>>(Vector2.Zero, new List<Item>());
                                var direction = Direction;
                                TurnDirection(ref direction, (TurnDirections)i);
                                // Key is set by the first tile in the target cell, so a cell with
                                // no tiles at all stays blocked.
                                foreach (var tile in Tile.Tiles[CurrentPosition + direction])
                                {
                                    whereToGo[i] = new KeyValuePair<Vector2, List<Item>>(direction, whereToGo[i].Value);
                                    // Order tiles never block; an impassable item blocks the
                                    // direction and ends the scan.
                                    if (tile is Item && !(tile is Order))
                                    {
                                        if (!((Item)tile).IsPassable(this))
                                        {
                                            whereToGo[i] = new KeyValuePair<Vector2, List<Item>>(Vector2.Zero, whereToGo[i].Value);
                                            break;
                                        }
                                        else
                                        {
                                            whereToGo[i].Value.Add((Item)tile);
                                        }
                                    }
                                }
                                // A Diversion in the current cell blocks every direction except
                                // its own.
                                if (diversion != null && direction != diversion.Direction)
                                {
                                    whereToGo[i] = new KeyValuePair<Vector2, List<Item>>(Vector2.Zero, whereToGo[i].Value);
                                }
                            }
                            // Prefers straight on, then a lone open side, else turns around. E.g.
                            // front blocked and only right open gives Right; front blocked with
                            // both sides open gives Around.
                            var how = whereToGo[0].Key != Vector2.Zero ? TurnDirections.None :
                                whereToGo[1].Key != Vector2.Zero && whereToGo[3].Key == Vector2.Zero ? TurnDirections.Right :
                                whereToGo[3].Key != Vector2.Zero && whereToGo[1].Key == Vector2.Zero ? TurnDirections.Left : TurnDirections.Around;
                            // A held Turn order overrides the automatic choice when its own
                            // direction is open; otherwise turn becomes -1, which is what
                            // IsEffectDone then receives, also when no Turn order is held.
                            if (how != turn && whereToGo[(int)turn].Key != Vector2.Zero)
                            {
                                how = turn;
                            }
                            else
                            {
                                turn = (TurnDirections)(-1);
                            }
                            // Cleared every step; only the blocked branch sets it again.
                            blocked = false;
                            if (whereToGo[(int)how].Key != Vector2.Zero)
                            {
                                MovableItem movedItem = null;
                                if (string.IsNullOrEmpty(result))
                                {
                                    // Walk animation toward the chosen direction, or no animation
                                    // if that key is missing.
                                    SetAnimation(AnimationBaseName + "_Walk_" + DirectionName(whereToGo[(int)how].Key), 1, 0, 1, true);
                                    if (Animation != AnimationBaseName + "_Walk_" + DirectionName(whereToGo[(int)how].Key))
                                    {
                                        SetAnimation(null, 0, 0, 0, false);
                                    }
                                    if (Direction != whereToGo[(int)how].Key)
                                    {
                                        Direction = whereToGo[(int)how].Key;
                                    }
                                    // Items in the target cell act before the move; e.g. Money
                                    // returns its name, and if the matching animation exists the
                                    // character stays this step.
                                    foreach (var tile in whereToGo[(int)how].Value)
                                    {
                                        var effect = tile.DoEffect(this);
                                        if (string.IsNullOrEmpty(result))
                                        {
                                            result = effect;
                                        }
                                        if (!string.IsNullOrEmpty(result))
                                        {
                                            if (!SetAnimation(AnimationBaseName + "_" + result + "_" + DirectionName(whereToGo[(int)how].Key), 1, 0, 1, true))
                                            {
                                                result = null;
                                            }
                                        }
                                    }
                                    if (string.IsNullOrEmpty(result))
                                    {
                                        var moveForward = true;
                                        // Pushes each movable item by its GetMoveDirection; a
                                        // deflected push still moves the item but keeps the
                                        // character in place and waiting.
                                        foreach (var tile in whereToGo[(int)how].Value)
                                        {
                                            if (tile is MovableItem)
                                            {
                                                movedItem = (MovableItem)tile;
                                                var direction = ((MovableItem)tile).GetMoveDirection(Direction);
                                                tile.CurrentPosition += direction;
                                                if (direction != Direction)
                                                {
                                                    isWaiting = true;
                                                    moveForward = false;
                                                    SetAnimation(AnimationBaseName + "_" + DirectionName(Direction) + "_Idle", 1, 0, 1, true);
                                                    if (Animation != AnimationBaseName + "_" + DirectionName(Direction) + "_Idle")
                                                    {
                                                        SetAnimation(null, 0, 0, 0, false);
                                                    }
                                                }
                                                // Push animations: the character's "<base>_<item
                                                // name>_<dir>" and the item's generic and
                                                // per-direction DoEffect keys; an item whose exact
                                                // type is Obstacle also tries keys naming the
                                                // character.
                                                SetAnimation(AnimationBaseName + "_" + tile.Name + "_" + DirectionName(Direction), 1, 0, 1, true);
                                                tile.SetAnimation(tile.Name + "_DoEffect", 1, 0, 1, false);
                                                tile.SetAnimation(tile.Name + "_DoEffect_" + DirectionName(Direction), 1, 0, 1, false);
                                                if (tile.GetType() == typeof(Obstacle))
                                                {
                                                    tile.SetAnimation(tile.Name + "_DoEffect_" + AnimationBaseName, 1, 0, 1, false);
                                                    tile.SetAnimation(tile.Name + "_DoEffect_" + AnimationBaseName + "_" + DirectionName(Direction), 1, 0, 1, false);
                                                }
                                            }
                                        }
                                        if (moveForward)
                                        {
                                            CurrentPosition += Direction;
                                        }
                                    }
                                }
                                // The order sees the Turn direction only if it overrode the choice
                                // (else -1) plus the last item pushed, and is cleared without an
                                // event when done.
                                if (Order != null && Order.IsEffectDone(turn, movedItem))
                                {
                                    Order = null;
                                }
                            }
                            else
                            {
                                // Stalemate check: the game is lost when every active character is
                                // blocked. Other characters' flags hold whatever their latest step
                                // set.
                                blocked = true;
                                if (Game.GameMode != GameApp.GameModes.NonInteractive)
                                {
                                    var allBlocked = true;
                                    foreach (var tile in Tile.Tiles)
                                    {
                                        if (tile is Character)
                                        {
                                            if (Active == null || tile.GetType().IsSubclassOf(Active))
                                            {
                                                if (!((Character)tile).blocked)
                                                {
                                                    allBlocked = false;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    if (allBlocked)
                                    {
                                        Game.Result = GameApp.Results.Lost;
                                        SetAnimation(AnimationBaseName + "_" + DirectionName(Direction) + "_Stuck", 1, 0, 1, true);
                                    }
                                }
                                // Keeps a Stuck animation if one was just set; otherwise idle, or
                                // none if that key is missing.
                                if (Animation != AnimationBaseName + "_" + DirectionName(Direction) + "_Stuck")
                                {
                                    SetAnimation(AnimationBaseName + "_" + DirectionName(Direction) + "_Idle", 1, 0, 1, true);
                                    if (Animation != AnimationBaseName + "_" + DirectionName(Direction) + "_Idle")
                                    {
                                        SetAnimation(null, 0, 0, 0, false);
                                    }
                                }
                            }
                            // On a Pathfinder win, tries "<base>_<mode><condition><result>_<dir>",
                            // then "<base>_<mode><result>_<dir>", then idle, then none.
                            if (Game.Result == GameApp.Results.Won && Game.GameMode == GameApp.GameModes.Pathfinder)
                            {
                                SetAnimation(AnimationBaseName + "_" + Game.GameMode + "" + Game.WinningCondition + "" + Game.Result + "_"
                                    + DirectionName(whereToGo[(int)how].Key), 1, 0, 1, true);
                                if (Animation != AnimationBaseName + "_" + Game.GameMode + "" + Game.WinningCondition + "" + Game.Result + "_"
                                    + DirectionName(whereToGo[(int)how].Key))
                                {
                                    SetAnimation(AnimationBaseName + "_" + Game.GameMode + "" + Game.Result + "_" + DirectionName(whereToGo[(int)how].Key), 1, 0, 1, true);
                                    if (Animation != AnimationBaseName + "_" + Game.GameMode + "" + Game.Result + "_" + DirectionName(whereToGo[(int)how].Key))
                                    {
                                        SetAnimation(AnimationBaseName + "_" + DirectionName(Direction) + "_Idle", 1, 0, 1, true);
                                        if (Animation != AnimationBaseName + "_" + DirectionName(Direction) + "_Idle")
                                        {
                                            SetAnimation(null, 0, 0, 0, false);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            isWaiting = true;
                        }
                    }
                }
            }
            else
            {
                SetAnimation(AnimationBaseName + "_" + DirectionName(Direction) + "_Idle", 1, 0, 1, true);
                if (Animation != AnimationBaseName + "_" + DirectionName(Direction) + "_Idle")
                {
                    SetAnimation(null, 0, 0, 0, false);
                }
            }
            // Published once per step, after every branch.
            IsWaiting = isWaiting;
        }

        /// <summary>
        /// Keeps the order sprite drawn at the character while it moves.
        /// </summary>
        public override Vector2 Position
        {
            get
            {
                return base.Position;
            }
            set
            {
                base.Position = value;
                if (orderSprite != null)
                {
                    orderSprite.Position = Position;
                }
            }
        }

        /// <summary>
        /// Quarter turns on a grid whose Y grows downward: Left maps up (0,-1) to (-1,0), Right
        /// maps up to (1,0), Around negates, None leaves the direction as is.
        /// </summary>
        private static void TurnDirection(ref Vector2 direction, TurnDirections turn)
        {
            switch (turn)
            {
                case TurnDirections.Around:
                    direction = -direction;
                    break;
                case TurnDirections.Left:
                    direction = new Vector2(direction.Y, -direction.X);
                    break;
                case TurnDirections.Right:
                    direction = new Vector2(-direction.Y, direction.X);
                    break;
            }
        }

        /// <summary>
        /// Maps each facing to a fraction of a full clockwise turn (up 0, right .25, down .5,
        /// anything else .75) and passes start and end to the "_Turn" animation.
        /// </summary>
        private void PlayTurnAnimation(Vector2 currentDirection, Vector2 turnedDirection)
        {
            float currentDirection1 =
                (currentDirection == -Vector2.UnitY ? 0 : currentDirection == Vector2.UnitX ? .25f : currentDirection == Vector2.UnitY ? .5f : .75f);
            float turnedDirection1 =
                (turnedDirection == -Vector2.UnitY ? 0 : turnedDirection == Vector2.UnitX ? .25f : turnedDirection == Vector2.UnitY ? .5f : .75f);
            // Wraps across up/left so the short way plays: up to left becomes 1 to .75, left to up
            // becomes .75 to 1.
            if (currentDirection1 == 0 && turnedDirection1 == .75f)
            {
                currentDirection1 = 1;
            }
            if (currentDirection1 == .75f && turnedDirection1 == 0)
            {
                turnedDirection1 = 1;
            }
            SetAnimation(AnimationBaseName + "_Turn", 1, currentDirection1, turnedDirection1, false);
        }
    }
}
