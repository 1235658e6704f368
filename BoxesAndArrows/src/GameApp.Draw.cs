/*
 * Draws each frame and holds the level helpers the class relies on: recentring fixed tiles,
 * writing a level and its decorations as text, map-bounds tests and the rule for which tile types
 * can be dragged. With background flattening on, one frame hides all but the background so
 * base.Draw renders it off-screen, and the end of Draw restores what was hidden. Each frame also
 * stacks off-map draggable tiles by type into tray slots with count labels and floors, and steers
 * put-back animations to those slots. It then runs drawFnc and the auto-advance timeout, and saves
 * input state for the next frame's press checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Game
{
    public partial class GameApp
    {
        #region Class Methods

        #region Public Class Methods
        /// <summary>
        /// Moves every non-draggable tile so that the bounding box of their positions is centred on
        /// the origin, and leaves min and max holding the shifted box. Draggable tiles are not
        /// moved because Draw places the off-map ones itself.
        /// </summary>
        protected void CenterTiles()
        {
            // Starting at opposite infinities lets the first tile set both corners.
            min=new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            max=new Vector2(float.NegativeInfinity,float.NegativeInfinity);
            foreach (Tile tile in Tile.Tiles)
                if (!IsDraggable(tile.GetType()))
                {
                    if (min.X>tile.CurrentPosition.X) min.X = tile.CurrentPosition.X;
                    if (min.Y > tile.CurrentPosition.Y) min.Y = tile.CurrentPosition.Y;
                    if (max.X < tile.CurrentPosition.X) max.X = tile.CurrentPosition.X;
                    if (max.Y < tile.CurrentPosition.Y) max.Y = tile.CurrentPosition.Y;
                }
            // The offset moves the box centre to the origin: min (2,3) and max (7,8) give a centre
            // of (4.5,5.5) and an offset of (-4.5,-5.5).
            Vector2 translateTileMapTo = -(min + 0.5f * (max - min));
            // Flooring keeps the shift whole, so tiles on integer coordinates stay on them. Floor
            // rounds toward negative infinity, so the example offset becomes (-5,-6).
            translateTileMapTo = new Vector2((int)Math.Floor(translateTileMapTo.X), (int)Math.Floor(translateTileMapTo.Y));
            foreach (Tile tile in Tile.Tiles)
                if (!IsDraggable(tile.GetType()))
                    tile.CurrentPosition += translateTileMapTo;
            // min and max get the same shift as the tiles, so in the example they end at (-3,-3)
            // and (2,2).
            min += translateTileMapTo;
            max += translateTileMapTo;
        }

        /// <summary>
        /// Writes a level as plain text: one line per tile, a blank line, then key/value settings.
        /// Decorations and tile-set choices go to the second writer. Either writer may be null to
        /// skip its part. Numbers use the invariant culture, so a decimal point is written whatever
        /// the machine's locale.
        /// </summary>
        protected void SaveLevel(TextWriter file, TextWriter decorationFile)
        {
            if (file != null)
            {
                // Each tile line is name, X and Y, plus the group as a fourth field when the tile
                // is a GroupedItem.
                foreach (Tile tile in Tile.Tiles)
                    file.WriteLine(tile.Name + " " + tile.CurrentPosition.X.ToString(CultureInfo.InvariantCulture) + " " + tile.CurrentPosition.Y.ToString(CultureInfo.InvariantCulture) + (tile is GroupedItem ? " " + ((GroupedItem)tile).Group : ""));
                // The blank line separates the tile list from the settings after it.
                file.WriteLine();
                file.WriteLine("GameMode " + GameMode);
                // WinningCondition is written only for Pathfinder levels.
                if (GameMode == GameModes.Pathfinder)
                    file.WriteLine("WinningCondition " + WinningCondition);
                // TimeLimit is written only when it is not NaN.
                if (!float.IsNaN(timeLimit))
                    file.WriteLine("TimeLimit " + timeLimit.ToString(CultureInfo.InvariantCulture));
                file.WriteLine("StepsLimit " + stepsLimit);
                file.WriteLine("DefaultSpeed " + defaultSpeed.ToString(CultureInfo.InvariantCulture));
            }
            // Returning here when there is no decoration writer also ends the method, since
            // nothing else follows.
            if (decorationFile == null) return;
            {
                // Each decoration line is name, X, Y, rotation and layer.
                foreach (DecorativeTile decorativeTile in DecorativeTile.DecorativeTiles)
                    decorationFile.WriteLine(decorativeTile.Name + " " + decorativeTile.Position.X.ToString(CultureInfo.InvariantCulture)
                                             + " " + decorativeTile.Position.Y.ToString(CultureInfo.InvariantCulture)
                                             + " " + decorativeTile.Rotation.ToString(CultureInfo.InvariantCulture)
                                             + " " + decorativeTile.Layer);
                // The tile content folder is written, after a blank line, only when it differs
                // from the default tile set.
                if (tileContentFolder != Settings.DefaultTileSet)
                {
                    decorationFile.WriteLine();
                    decorationFile.WriteLine("TileContentFolder " + tileContentFolder);
                }
                // With no specific tile sets the method ends here. Otherwise a header line is
                // followed by one "X Y name" line per map position.
                if (specificTileSets.Count <= 0) return;
                decorationFile.WriteLine();
                decorationFile.WriteLine("SpecificTileSets");
                foreach (KeyValuePair<Vector2, string> specificTileSet in specificTileSets)
                    decorationFile.WriteLine(specificTileSet.Key.X.ToString(CultureInfo.InvariantCulture) + " " + specificTileSet.Key.Y.ToString(CultureInfo.InvariantCulture)
                                             + " " + specificTileSet.Value);
            }
        }

        /// <summary>
        /// A position counts as on the map only when its layer is not OFFMAP and it lies inside the
        /// map rectangle.
        /// </summary>
        protected bool IsOnMap(Vector2 position, int layer)
        {
            return layer != OFFMAP && IsOnMap(position);
        }

        /// <summary>
        /// The map rectangle is centred on the origin and half-open. With mapSize (10,8), X must be
        /// in [-5,5) and Y in [-4,4), so a tile at exactly X=5 is off the map.
        /// </summary>
        protected bool IsOnMap(Vector2 position)
        {
            var half=.5f*mapSize;
            return position.X>=-half.X && position.X<half.X
                && position.Y>=-half.Y && position.Y<half.Y;
        }

        /// <summary>
        /// Decides from a tile's type and the game state whether the player may drag such tiles.
        /// Draw uses it to pick the tiles that go into the tray, and CenterTiles uses it to leave
        /// those tiles unmoved. IsSubclassOf is strict, so the base types themselves never match.
        /// </summary>
        protected bool IsDraggable(Type type)
        {
            // In Reverse and Pathfinder, dragging is allowed only before a run starts: steps not
            // -1 and at most 1, and SimulationStep zero. Reverse allows Item subtypes except
            // orders, characters, both door types, exits and holes. Pathfinder allows Order and
            // Diversion subtypes. Any other mode allows Order subtypes at any time.
            return GameMode == GameModes.Reverse
                ? steps!=-1 && steps<=1 && SimulationStep==0f && type.IsSubclassOf(typeof (Item)) && !type.IsSubclassOf(typeof (Order))
                && !type.IsSubclassOf(typeof (Character)) && type != typeof (DoorClosed) && type != typeof (DoorOpen)
                && type != typeof (Exit) && type != typeof (Hole)
                : (GameMode == GameModes.Pathfinder
                      ? steps!=-1 && steps<=1 && SimulationStep==0f && (type.IsSubclassOf(typeof (Order)) || type.IsSubclassOf(typeof (Diversion)))
                      : type.IsSubclassOf(typeof (Order)));
        }
        #endregion
        #endregion

        #region Inherited Methods
        
        /// <summary>
        /// Besides drawing, each call lays out the off-map tray, advances put-back animations, runs
        /// the level timeout and records input state, in this fixed order.
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            // A DeferLaunch of 2 loads the level at the start of this frame. The flag is cleared
            // first.
            if (DeferLaunch == 2)
            {
                DeferLaunch = 0;
                LoadLevel();
            }
            // FrameCount counts frames once flattening has begun. On the third frame everything
            // except the background is hidden, so base.Draw renders only the background.
            if (Settings.FlattenBackground)
            {
                if (StaticBackground == null)
                    StaticBackground = new StaticBackgroundClass(this);
                // At 0 the counter stays idle; it advances only after being set above zero.
                if (StaticBackground.FrameCount > 0)
                    ++StaticBackground.FrameCount;
                if (StaticBackground.FrameCount == 3)
                {
                    // Setting the render target before base.Draw sends this frame's drawing
                    // off-screen. It is reset to the back buffer at the end of Draw.
                    GraphicsDevice.SetRenderTarget(StaticBackground.RenderTarget);
                    if (black != null) black.Visible = false;
                    // Visible non-floor tiles, controls, counter labels and order floors are
                    // collected in Invisibled so they can be hidden now and shown again after
                    // base.Draw.
                    foreach (Tile tile in Tile.Tiles)
                        if (tile.Visible && !(tile is Floor))
                            StaticBackground.Invisibled.Add(tile);
                    foreach (var spriteList in new[] { controls, draggableCounterDisplays })
                        foreach(var sprite in spriteList)
                            if (sprite.Visible)
                                StaticBackground.Invisibled.Add(sprite);
                    foreach (var floor in orderFloors)
                        if (floor.Visible)
                            StaticBackground.Invisibled.Add(floor);
                    // Visible decorations on layer 0 or above are either preserved, which means
                    // hidden now and restored later, or disposed outright.
                    for (int i = 0; i < DecorativeTile.DecorativeTiles.Count; ++i)
                        if (DecorativeTile.DecorativeTiles[i].Layer >= 0 && DecorativeTile.DecorativeTiles[i].Visible)
                        {
                            if (StaticBackground.Preserve.Contains(DecorativeTile.DecorativeTiles[i]))
                                StaticBackground.Invisibled.Add(DecorativeTile.DecorativeTiles[i]);
                            else
                            {
                                DecorativeTile.DecorativeTiles[i].Dispose();
                                // i is stepped back because the loop relies on Dispose removing
                                // the tile from DecorativeTiles. The entry that moves into slot i
                                // is then checked next.
                                --i;
                            }
                        }
                    // Hides every collected object. A particle that is already hidden at this
                    // point is dropped from the list, so the restore step only re-shows particles
                    // this step hid.
                    for(int i=0;i<StaticBackground.Invisibled.Count;++i)
                    {
                        if (StaticBackground.Invisibled[i] is Sprite)
                            ((Sprite)StaticBackground.Invisibled[i]).Visible = false;
                        if (!(StaticBackground.Invisibled[i] is Particle)) continue;
                        if (((Particle) StaticBackground.Invisibled[i]).Visible)
                            ((Particle) StaticBackground.Invisibled[i]).Visible = false;
                        else
                        {
                            StaticBackground.Invisibled.RemoveAt(i);
                            --i;
                        }
                    }
                }
            }
            // Draws everything still visible. During a flattening frame, that drawing goes into
            // the off-screen target.
            base.Draw(gameTime);
            if (IsControlled) AdjustAlwaysAvailableOrders();
            var draggableTiles = new List<Item>();
            {
                var offmapTiles = new List<Item>();
                // Draggable tiles that are off the map, or already on OFFMAP, are gathered and put
                // on the OFFMAP layer, which holds the tray. The cast assumes every draggable type
                // derives from Item.
                foreach (Tile tile in Tile.Tiles)
                    if (IsDraggable(tile.GetType()) && !IsOnMap(tile.CurrentPosition, tile.Layer))
                    {
                        // offmapTiles lists the tiles to hide. The one tile shown for each slot is
                        // taken out of it below.
                        offmapTiles.Add((Item)tile);
                        draggableTiles.Add((Item)tile);
                        tile.Layer = OFFMAP;
                    }
                // While an order is being dragged, one tile of the same name leaves the count, so
                // its slot shows one fewer. Always-available orders keep their count.
                if (draggedOrder != null)
                    for (int i = 0; i < draggableTiles.Count; ++i)
                        if (draggedOrder.Name == draggableTiles[i].Name && !(draggableTiles[i] is AlwaysAvailableOrder))
                        {
                            draggableTiles.RemoveAt(i);
                            break;
                        }
                // An ordinal sort puts equally named tiles next to each other, in an order that
                // doesn't depend on culture. The loop below starts a new slot whenever the type
                // changes from one tile to the next.
                draggableTiles.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                // counter is the size of the current run and placementIndex is its slot. The value
                // -1 means no slot yet; after the loop, placementIndex equals the number of slots.
                int counter = 0;
                int placementIndex = -1;
                #region create/place offmap particles
                {
                    Item prev = null;
                    if (draggableTiles.Count > 0)
                    {
                        var scale = Vector2.Zero;
                        // The typeof(object) entry in offmapPositions holds no tile position. Its
                        // X is the offset that centres the row, and its Y is the divisor that sets
                        // the tray's viewport scale.
                        var key = typeof(object);
                        // The decoration editor is recognised by the name of the method drawFnc
                        // points to. There and in the game the tray uses cached, centred
                        // positions; other editors use a plain row.
                        bool decorationEditor = editorLaunched && drawFnc != null && drawFnc.Method != null && drawFnc.Method.Name == "DrawDecorationEditor";
                        if (decorationEditor || drawFnc == DrawGame)
                            if (!offmapPositions.TryGetValue(key, out scale))
                            {
                                // On first use there is no centring offset, and the viewport scale
                                // starts as the reciprocal of the configured Z value.
                                offmapPositions[key] = scale = new Vector2(
                                    0, Settings.DraggableDistancesAndScaleAndMaxWidth.Z);
                                Sprite.Layers[OFFMAP].Viewport.Scale = 1f / scale.Y * Vector2.One;
                            }
                        // The loop runs one step past the end, with current null, so the last run
                        // is closed like the others.
                        for (int i = 0; i < draggableTiles.Count + 1; ++i)
                        {
                            var current = i<draggableTiles.Count ? draggableTiles[i] : null;
                            // A run ends when the type changes or the list ends. Closing it
                            // finishes the previous slot and then opens a new one.
                            if (prev==null || current==null || prev.GetType() != current.GetType())
                            {
                                if (prev != null)
                                {
                                    // The run's last tile stays visible as the slot's face and is
                                    // removed from the set that is hidden later.
                                    prev.Visible = true;
                                    offmapTiles.Remove(prev);
                                    // A counter label is created the first time a slot needs one
                                    // and reused in later frames.
                                    if (draggableCounterDisplays.Count <= placementIndex)
                                    {
                                        draggableCounterDisplays.Add(new Sprite(null));
                                        draggableCounterDisplays[placementIndex].DrawOrder
                                            = 10485760;
                                        draggableCounterDisplays[placementIndex].Font
                                            = SettingsValue.DraggableCounterInfo.Font;
                                        draggableCounterDisplays[placementIndex].Layer = OFFMAP;
                                        draggableCounterDisplays[placementIndex].Scale
                                            = SettingsValue.DraggableCounterInfo.Scale / Settings.DraggableDistancesAndScaleAndMaxWidth.Z *
                                              Vector2.One;
                                        draggableCounterDisplays[placementIndex].TextColor
                                            = SettingsValue.DraggableCounterInfo.Color;
                                    }
                                    // The label sits at the shown tile's position plus the
                                    // configured offset, converted into the OFFMAP layer's units.
                                    draggableCounterDisplays[placementIndex].Position = prev.Position
                                        + (SettingsValue.DraggableCounterInfo.Position / Sprite.Layers[OFFMAP].Base.Scale
                                           / new Vector2(Sprite.Layers[OFFMAP].Viewport.IsometricTranslation.X.X, Sprite.Layers[OFFMAP].Viewport.IsometricTranslation.Y.Y))
                                        / Settings.DraggableDistancesAndScaleAndMaxWidth.Z;
                                    // The label shows how many tiles the slot holds, for example
                                    // "3" for three equal orders. Always-available orders show no
                                    // number.
                                    if (!(prev is AlwaysAvailableOrder))
                                        draggableCounterDisplays[placementIndex].Text = counter.ToString();
                                    else
                                        draggableCounterDisplays[placementIndex].Text = "";
                                    // Any put-back animation of a tile with this name gets its
                                    // target here. The slot position is mapped back through the
                                    // inverse of OFFMAP's transform, then into the animated
                                    // sprite's own layer.
                                    for (int j = 0; j < putBackAnimations.Count; ++j)
                                    {
                                        if (putBackAnimations[j].Key[0].Name == prev.Name)
                                        {
                                            Vector2 pos = prev.Position;
                                            pos = Vector2.Transform(pos + .5f * new Vector2(Sprite.Layers[OFFMAP].Base.Width - mapSize.X, Sprite.Layers[OFFMAP].Base.Height - mapSize.Y) +
                                                .5f * mapSize - .5f * Sprite.Layers[OFFMAP].Viewport.Scale, Matrix.Invert(Sprite.Layers[OFFMAP].FromViewport));
                                            pos = Vector2.Transform(pos, Sprite.Layers[putBackAnimations[j].Key[0].Layer].FromViewport) -
                                                .5f * new Vector2(Sprite.Layers[putBackAnimations[j].Key[0].Layer].Base.Width - mapSize.X, Sprite.Layers[putBackAnimations[j].Key[0].Layer].Base.Height - mapSize.Y)
                                                - .5f * mapSize + .5f * Sprite.Layers[putBackAnimations[j].Key[0].Layer].Viewport.Scale;
                                            putBackAnimations[j].Value[1] = pos;
                                        }
                                    }
                                }
                                // Opening the next slot restarts the count, and the ++counter at
                                // the end of the iteration counts the new run's first tile. For
                                // example, names A, A, B of two types give slot 0 with count 2 and
                                // slot 1 with count 1, leaving placementIndex at 2.
                                counter = 0;
                                ++placementIndex;
                                prev = current;
                            }
                            if (current != null)
                            {

                                // Fallback used outside the game and decoration editor: slots in a
                                // row one unit apart, starting from OFFMAPPOSITION.
                                var position = new Vector2(placementIndex + 1f, 0) + OFFMAPPOSITION;
                                if (decorationEditor || drawFnc == DrawGame)
                                {
                                    // A type's slot position is computed once, from its index when
                                    // first seen, and cached. Later frames reuse it even if the
                                    // slot order changes.
                                    if (!offmapPositions.TryGetValue(current.GetType(), out position))
                                    {
                                        offmapPositions[current.GetType()] = position = .5f * Vector2.UnitY //move to half a tile below center
                                            + Sprite.Layers[OFFMAP].Viewport.Scale *
                                            (new Vector2(placementIndex
                                                //this is the distance between tiles, that it ends at the max width that the user wants
                                                * (Settings.DraggableDistancesAndScaleAndMaxWidth.Y / Sprite.Layers[OFFMAP].Base.Scale.X + 1f / Sprite.Layers[OFFMAP].Viewport.Scale.X)
                                                //moves down half a tile
                                                , 0) - new Vector2(0, ((.5f * Sprite.Layers[OFFMAP].Base.Height - Settings.DraggableDistancesAndScaleAndMaxWidth.X / Sprite.Layers[OFFMAP].Base.Scale.Y) /
                                                    Sprite.Layers[OFFMAP].Viewport.IsometricTranslation.Y.Y)));
                                    }
                                    // The row is shifted by the stored centring offset, plus a
                                    // fixed upward shift scaled to the layer.
                                    position += new Vector2(scale.X, -150f / Sprite.Layers[OFFMAP].Base.Scale.Y / Sprite.Layers[OFFMAP].Viewport.IsometricTranslation.Y.Y); //what arrives here is scaled, and what is scaled is this instead
                                }
                                // Only a MovableItem gets Position set here; CurrentPosition is
                                // set for every tile below.
                                if(current is MovableItem)
                                    current.Position = position;
                                // orderFloors is padded with nulls so it can be indexed by
                                // placementIndex.
                                while (orderFloors.Count <= placementIndex)
                                    orderFloors.Add(null);
                                // A slot's floor particle is rebuilt only when it is missing or
                                // belongs to a tile with another name.
                                if(orderFloors[placementIndex] == null || orderFloors[placementIndex].Name != "OrderFloor_" + current.Name)
                                {
                                    if (orderFloors[placementIndex] != null)
                                        orderFloors[placementIndex].Dispose();
                                    orderFloors[placementIndex] = new Particle("OrderFloor_" + current.Name, "");
                                }
                                // The floor and the tile get the same position and layer, so the
                                // floor follows its slot.
                                orderFloors[placementIndex].Position = current.CurrentPosition = position;
                                orderFloors[placementIndex].Layer = current.Layer;
                            }
                            ++counter;
                        }
                        // After the row is laid out, the rightmost cached X decides whether the
                        // tray must zoom out to fit the configured maximum width W.
                        if(decorationEditor || drawFnc==DrawGame)
                        {
                            var scaleX = float.NegativeInfinity;
                            foreach (var keyValuePair in offmapPositions)
                                if (keyValuePair.Key != key && scaleX < keyValuePair.Value.X)
                                    scaleX = keyValuePair.Value.X;
                            var maxWidth = (1f+scaleX) * Sprite.Layers[OFFMAP].Base.Scale.X / Sprite.Layers[OFFMAP].Viewport.Scale.X;//divided by scale to compensate for the changing scale
                            var firstScaleX=scaleX;
                            if (Settings.DraggableDistancesAndScaleAndMaxWidth.W > 0 && maxWidth > Settings.DraggableDistancesAndScaleAndMaxWidth.W)
                            {
                                // When the row is too wide, the ratio (W-1)/maxWidth shrinks
                                // scale.Y and so zooms the tray out. For example, a W of 11 and a
                                // maxWidth of 20 give 0.5, which doubles the viewport scale.
                                maxWidth = (Settings.DraggableDistancesAndScaleAndMaxWidth.W - 1) / maxWidth;
                                scale.Y *= maxWidth;
                                Sprite.Layers[OFFMAP].Viewport.Scale=1f/scale.Y*Vector2.One;
                                // The inverse ratio, 2 in that example, is applied to each cached
                                // Y.
                                maxWidth = 1 / maxWidth;
                                // New values go into a separate dictionary first, because a
                                // dictionary can't be changed while it is being enumerated.
                                var newPositions=new Dictionary<Type, Vector2>();
                                foreach (var keyValuePair in offmapPositions)
                                    if (keyValuePair.Key != key)
                                        newPositions[keyValuePair.Key] = new Vector2(keyValuePair.Value.X,
                                                                                     keyValuePair.Value.Y*maxWidth);
                                foreach (var vec in newPositions)
                                    offmapPositions[vec.Key] = vec.Value;
                            }
                            // The centring offset is minus half the rightmost X, so next frame the
                            // row is centred. For example, a rightmost X of 6 gives an offset of
                            // -3.
                            offmapPositions[key] = scale = new Vector2(-.5f * firstScaleX, scale.Y);
                        }
                    }
                    // Floors beyond the last used slot are disposed. Math.Max turns the -1 left
                    // when there are no draggable tiles into 0, so all floors are cleared.
                    while (orderFloors.Count > Math.Max(0, placementIndex))
                    {
                        orderFloors[orderFloors.Count - 1].Dispose();
                        orderFloors.RemoveAt(orderFloors.Count - 1);
                    }
                }
                #endregion
                // Labels of slots no longer in use are blanked rather than removed. The -1 check
                // skips the start index when there are no slots.
                for(int i=placementIndex;i<draggableCounterDisplays.Count;++i)
                    if(i!=-1)
                        draggableCounterDisplays[i].Text="";
                // Everything still in offmapTiles is hidden, so each slot shows only one tile.
                foreach (var offmap in offmapTiles)
                    offmap.Visible = false;
                // Each put-back animation pairs two sprites under Key with two vectors under
                // Value. Value[0].X is the remaining time in seconds, and Value[1] is the target,
                // which is NaN until the slot loop sets it.
                for (int num = 0; num < putBackAnimations.Count; ++num)
                {
                    if (!float.IsNaN(putBackAnimations[num].Value[1].X))
                    {
                        // When the remaining time fits in this frame, the animation ends and both
                        // sprites are disposed. num is stepped back after the removal.
                        if (putBackAnimations[num].Value[0].X <= gameTime.ElapsedGameTime.TotalSeconds)
                        {
                            putBackAnimations[num].Key[0].Dispose();
                            putBackAnimations[num].Key[1].Dispose();
                            putBackAnimations.RemoveAt(num);
                            --num;
                        }
                        else
                        {
                            // Moving elapsed/remaining of the leftover distance, then cutting the
                            // remaining time, gives an even-speed move. For example, with 0.5 s
                            // left and a 0.1 s frame, the sprite covers a fifth of the gap and 0.4
                            // s remain.
                            putBackAnimations[num].Key[0].Position += (float)gameTime.ElapsedGameTime.TotalSeconds / putBackAnimations[num].Value[0].X * (putBackAnimations[num].Value[1] - putBackAnimations[num].Key[0].Position);
                            // Scale eases the same way toward the ratio of the target layer's
                            // viewport scale to the tray's. The second sprite follows the first
                            // one's position.
                            putBackAnimations[num].Key[0].Scale += (float)gameTime.ElapsedGameTime.TotalSeconds / putBackAnimations[num].Value[0].X * (Sprite.Layers[putBackAnimations[num].Key[0].Layer].Viewport.Scale / Sprite.Layers[OFFMAP].Viewport.Scale - putBackAnimations[num].Key[0].Scale);
                            putBackAnimations[num].Key[1].Position = putBackAnimations[num].Key[0].Position;
                            putBackAnimations[num].Value[0].X -= (float)gameTime.ElapsedGameTime.TotalSeconds;
                        }
                    }
                }
                // Start is enabled only with no additive loads pending and no end-level screen. In
                // Reverse and Pathfinder it also needs the game view, with every draggable tile
                // placed and nothing being dragged.
                if (start != null)
                    start.Enabled = LoadAdditiveCount <= 0 && double.IsNaN(endLevelGUI) && (GameMode!=GameModes.Reverse
                                                                                            && GameMode!=GameModes.Pathfinder
                                                                                            || drawFnc==DrawGame && draggableTiles.Count==0 && draggedOrder==null);
                string levelString = "";
                {
                    // Measuring a character the default font can't handle throws, and each such
                    // character is replaced by "?" so drawing the label can't fail on it.
                    foreach (char c in level)
                        try
                        {
                            Sprite.DefaultFont.MeasureString(c.ToString(CultureInfo.InvariantCulture));
                            levelString += c;
                        }
                        catch (Exception)
                        {
                            levelString += "?";
                        }
                    if(GameMode!=GameModes.NonInteractive && drawFnc != DrawGame)
                    {
                        var mouse = Input.Mouse.GetState();
                        var mouseVec = new Vector2(mouse.X, mouse.Y);
                        var screenMiddle = .5f*new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
                        // The label is drawn only while the mouse is inside the central 90% of the
                        // window. For an 800×600 window, X must be between 40 and 760 and Y
                        // between 30 and 570.
                        if(Math.Abs((mouseVec-screenMiddle).X)<0.9f*screenMiddle.X && Math.Abs((mouseVec-screenMiddle).Y)<0.9f*screenMiddle.Y )
                            Sprite.DrawString(Sprite.DefaultFont, !string.IsNullOrEmpty(levelString)?"Current Level: " + levelString:""
                                , 3f*new Vector2(0,-Sprite.DefaultFont.MeasureString(" ").Y), Sprite.HorizontalAlignment.Left
                                , Sprite.VerticalAlignment.Bottom, Color.Red, 0, Vector2.One, EDITORGUI);
                    }
                    if (drawFnc != null) drawFnc(gameTime);
                    // NaN or positive infinity disables the timeout. A negative value is a
                    // duration still to be turned into a deadline; otherwise the value is a
                    // deadline in total game seconds.
                    if (!double.IsNaN(timeout) && !double.IsPositiveInfinity(timeout))
                    {
                        if(IsMouseVisible)
                            IsMouseVisible=false;
                        // For example, -5 at 100 s of game time becomes a deadline of 105 s.
                        if (timeout < 0)
                            timeout = gameTime.TotalGameTime.TotalSeconds - timeout;
                        bool inputPressed = false;
                        // Checks the left, middle and right buttons for a press that began this
                        // frame: down now, and up in the state saved at the end of the previous
                        // Draw.
                        for (int mouseButton = 0; mouseButton < 3; ++mouseButton)
                        {
                            ButtonState current;
                            switch (mouseButton)
                            {
                                case 0:
                                    current = Input.Mouse.GetState().LeftButton;
                                    break;
                                case 1:
                                    current = Input.Mouse.GetState().MiddleButton;
                                    break;
                                default:
                                    current = Input.Mouse.GetState().RightButton;
                                    break;
                            }
                            ButtonState last;
                            switch (mouseButton)
                            {
                                case 0:
                                    last = lastMouseState.LeftButton;
                                    break;
                                case 1:
                                    last = lastMouseState.MiddleButton;
                                    break;
                                default:
                                    last = lastMouseState.RightButton;
                                    break;
                            }
                            if (current == ButtonState.Pressed && last == ButtonState.Released)
                            {
                                inputPressed = true;
                                break;
                            }
                        }
                        if(!inputPressed)
                        {
                            // If no button was pressed, any key that is down now but was not down
                            // in last frame's state also counts.
                            foreach (Keys v in Input.Keyboard.GetState().GetPressedKeys())
                                if (!lastKeyState.IsKeyDown(v))
                                {
                                    inputPressed = true;
                                    break;
                                }
                        }
                        // Any fresh input sets the deadline to 0, so the level changes at once.
                        if (inputPressed)
                            timeout = 0;
                        // When the deadline passes, the mouse is shown again and ChangeLevel(1) is
                        // called.
                        if (timeout <= gameTime.TotalGameTime.TotalSeconds)
                        {
                            IsMouseVisible = true;
                            ChangeLevel(1);
                        }
                    }
                }
            }
            // While the end-level screen is up with input disabled, input is switched on only for
            // the snapshot and then off again.
            bool reEnable = false;
            if(!Input.Enabled && !double.IsNaN(endLevelGUI))
            {
                reEnable = true;
                Input.Enabled = true;
            }
            // These snapshots are what the press checks above compare against in the next frame.
            lastMouseState = Input.Mouse.GetState();
            lastKeyState = Input.Keyboard.GetState();
            if (reEnable)
                Input.Enabled = false;

            // Ending a flattening frame: the background now sits in the off-screen target, so its
            // sources are cleaned up and the hidden objects are restored.
            if (Settings.FlattenBackground && StaticBackground != null && StaticBackground.FrameCount == 3)
            {
                // Visible decorations not marked to preserve are disposed, with i stepped back as
                // in the earlier loop.
                for (int i = 0; i < DecorativeTile.DecorativeTiles.Count; ++i)
                    if (DecorativeTile.DecorativeTiles[i].Visible && !StaticBackground.Preserve.Contains(DecorativeTile.DecorativeTiles[i]))
                    {
                        DecorativeTile.DecorativeTiles[i].Dispose();
                        --i;
                    }
                StaticBackground.Preserve.Clear();
                if (black != null) black.Visible = true;
                foreach (object invisibled in StaticBackground.Invisibled)
                {
                    if (invisibled is Sprite)
                        ((Sprite)invisibled).Visible = true;
                    if (invisibled is Particle)
                        ((Particle)invisibled).Visible = true;
                }
                StaticBackground.Invisibled.Clear();
                // Floor tiles stay hidden from now on.
                foreach (Tile floor in Tile.Tiles)
                    if (floor.Visible && floor is Floor)
                        floor.Visible = false;
                // Drawing returns to the back buffer, and FrameCount 0 stops the counter until
                // flattening is started again.
                GraphicsDevice.SetRenderTarget(null);
                StaticBackground.FrameCount = 0;
            }
        }

        #endregion
    }
}
