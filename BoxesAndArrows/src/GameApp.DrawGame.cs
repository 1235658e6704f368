/*
 * DrawGame runs once per draw frame and handles the level's frame-by-frame input and feedback
 * rather than rendering the scene itself. It fades out queued sounds, then reads the keyboard to
 * change simulation speed, step the replay and start the level. Next it runs the mouse
 * drag-and-drop of order tiles between the off-map tray and the map. It also handles right-click
 * discards, Escape, end-of-level confirmation, and drawing the timer, step count and debug
 * counters. Key and button presses are found by comparing current input with lastKeyState and
 * lastMouseState. draggedOrder and its companion particles persist across frames from pick-up
 * until ClearDraggedOrder.
 */
using System;

namespace Game {
    public partial class GameApp : Game {
        protected void DrawGame(Microsoft.Xna.Framework.GameTime gameTime)
        {
            // Index into Sprite.Layers for the map; OFFMAP is the layer that holds the tray of
            // unplaced tiles.
            const int mapLayer = 0;

            // unPause is cleared once no additive load is pending, that is, once LoadAdditiveCount
            // is zero or below.
            if (LoadAdditiveCount <= 0 && unPause)
            {
                unPause = false;
            }

            // У "постепенно затихающих" звуков задаем соответствующую громкость или останавливаем (затихли) и удаляем из списка схлынувших
            for (int i = 0; i < silence.Count; i++)
            {
                Microsoft.Xna.Framework.Audio.SoundEffectInstance sound = silence[i];
                // Volume drops by the frame's elapsed seconds, so a sound at volume 0.5 at 60
                // frames per second loses about 0.0167 per frame and reaches zero after about 30
                // frames.
                if (sound != null && sound.Volume > 0f) sound.Volume = (float)Math.Max(0f, sound.Volume - gameTime.ElapsedGameTime.TotalSeconds);
                if (sound.Volume <= 0)
                {
                    sound.Stop();
                    sound.Dispose();
                    sound = null;
                }
                if (sound == null)
                {
                    // The index is stepped back after removal so the element that slid into slot i
                    // is not skipped.
                    silence.RemoveAt(i--);
                }
            }
            // This runs every frame while the fade list is empty, so anything paused elsewhere is
            // resumed on the next frame in which no sound is still fading.
            if (silence.Count == 0)
            {
                // После того, как "схлынувшие" звуки перестанут мешать, восстанавливаем все остальные непрерывные звуки на паузе
                foreach (System.Collections.Generic.KeyValuePair<string, Microsoft.Xna.Framework.Audio.SoundEffectInstance> kvp in currentSounds)
                {
                    if (kvp.Value != null && kvp.Value.State == Microsoft.Xna.Framework.Audio.SoundState.Paused) kvp.Value.Resume();
                }
            }

            if (speedButtons.Count > 0)
            {
                // При нажатии вверх/вниз переключаем скорости анимации между активными кнопками
                Microsoft.Xna.Framework.Input.KeyboardState keyboardState = Input.Keyboard.GetState();
                // The value is +1 on a fresh Up press and -1 on a fresh Down press; Up wins if
                // both are newly pressed in the same frame.
                int buttonShift = (keyboardState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up) && !lastKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up) ? 1 :
                                   keyboardState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down) && !lastKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down) ? -1 : 0);
                if (buttonShift != 0)
                    for (int i = 0; i < speedButtons.Count; i++)
                        if (speedButtons[i].Visible && speedButtons[i].Texture.Name.EndsWith("_Active"))
                        {
                            // The loop index is reused as the target button: it jumps from the
                            // first visible button whose texture ends in "_Active" to its
                            // neighbour, and the loop always breaks afterwards.
                            i += buttonShift;
                            // At either end of the row, or when the neighbour is disabled, the
                            // loop breaks and nothing changes.
                            if (i < 0 || i >= speedButtons.Count || !speedButtons[i].Enabled) break;
                            // The button index is clamped to the speed list, so with 4 buttons and
                            // 3 speeds, button 3 uses Speeds[2]; an empty list gives 1 step per
                            // second.
                            base.SimulationStepsPerSecond = Settings.Speeds.Count > 0 ? Settings.Speeds[Math.Min(i, Settings.Speeds.Count - 1)] : 1f;
                            // Animations follow the new speed only in the Start or Resume state
                            // and are set to 0 otherwise.
                            SetAnimationSpeed(GameState == GameStates.Start || GameState == GameStates.Resume ? (base.SimulationStepsPerSecond) : 0f);
                            // Texture must be reassigned first, because the Over, Push and
                            // Disabled names below are built from the new Texture.Name with
                            // "_Active" already in it.
                            speedButtons[i].Texture = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[i].Texture.Name + "_Active");
                            speedButtons[i].TextureOver = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[i].Texture.Name + "_Over");
                            speedButtons[i].TexturePush = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[i].Texture.Name + "_Push");
                            speedButtons[i].TextureDisabled = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[i].Texture.Name + "_Disabled");
                            // The previous button drops "_Active" from its name, and its other
                            // three textures are then derived from that stripped name.
                            speedButtons[i - buttonShift].Texture = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[i - buttonShift].Texture.Name.Replace("_Active", ""));
                            speedButtons[i - buttonShift].TextureOver = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[i - buttonShift].Texture.Name + "_Over");
                            speedButtons[i - buttonShift].TexturePush = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[i - buttonShift].Texture.Name + "_Push");
                            speedButtons[i - buttonShift].TextureDisabled = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[i - buttonShift].Texture.Name + "_Disabled");
                            break;
                        }
            }
            else if (speed != null && speed.Visible && speed.Enabled)
            {
                // Иначе меняем ползунок скорости вверх/вниз по нажатию
                if (gameTime.TotalGameTime.TotalSeconds - lastSpeedChange > 0.25 || (lastKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up) != Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up) || lastKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down) != Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down)))
                {
                    // lastSpeedChange moves only when a key is actually held; holding Up and Down
                    // together adds and subtracts 0.1 for no net change.
                    if (Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up)) { speed.Value += 0.1f; lastSpeedChange = (float)gameTime.TotalGameTime.TotalSeconds; }
                    if (Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down)) { speed.Value -= 0.1f; lastSpeedChange = (float)gameTime.TotalGameTime.TotalSeconds; }
                }
            }
            // Stepping back is possible with no pending loads, or with exactly one load while the
            // end-level GUI is up (endLevelGUI not NaN).
            bool replayStepBackEnabled = LoadAdditiveCount <= 0 || LoadAdditiveCount == 1 && !double.IsNaN(endLevelGUI);
            // Going back also needs an interactive mode, a level not yet won, and at least two
            // steps taken.
            bool replayBackEnabled = replayStepBackEnabled && GameMode != GameModes.NonInteractive && Result != GameApp.Results.Won && steps > 1;
            if (replayBack != null) replayBack.Enabled = replayBackEnabled;
            if (replayBackFull != null) replayBackFull.Enabled = replayBackEnabled;
            if (replayBackEnabled)
            {
                if (Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Left) && !lastKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Left))
                {
                    // Ctrl+Left asks for a full step, but only in the editor or when the full-step
                    // button exists.
                    bool fullStepButton = (Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftControl) || Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightControl)) && (editorLaunched || replayBackFull != null);
                    // Outside the editor, the matching button must be in the controls collection
                    // for the key to act.
                    if (editorLaunched || ((fullStepButton ? replayBackFull : replayBack) != null && controls.Contains(fullStepButton ? replayBackFull : replayBack)))
                    {
                        if (float.IsNaN(tutorial.X)) ReplayStepBack(fullStepButton);
                    }
                }
            }
            // Forward stepping needs no pending loads, either no player control or an active
            // replay view, and recorded steps ahead of the current one (steps < lastReplaySteps).
            bool replayForwardEnabled = LoadAdditiveCount <= 0 && (!IsControlled || viewingReplay) && steps < lastReplaySteps;
            if (replayForward != null) replayForward.Enabled = replayForwardEnabled;
            if (replayForwardFull != null) replayForwardFull.Enabled = replayForwardEnabled;
            if (replayForwardEnabled)
            {
                if (Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Right) && !lastKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Right))
                {
                    bool fullStepButton = (Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftControl) || Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightControl)) && (editorLaunched || replayForwardFull != null);
                    if (editorLaunched || ((fullStepButton ? replayForwardFull : replayForward) != null && controls.Contains(fullStepButton ? replayForwardFull : replayForward)))
                    {
                        if (float.IsNaN(tutorial.X)) ReplayStepForward(fullStepButton);
                    }
                }
            }
            if (float.IsNaN(tutorial.X))
            {
                // Enter starts the level only without a tutorial, the end-level GUI, pending loads
                // or NonInteractive mode.
                if (Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Enter) && double.IsNaN(endLevelGUI) && LoadAdditiveCount <= 0 && GameMode != GameApp.GameModes.NonInteractive)
                {
                    // Because the outer test already needs Enter down, a changed state here means
                    // a fresh press.
                    if (lastKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Enter) != Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Enter))
                    {
                        // && binds tighter than ||: in Reverse and Pathfinder modes the start
                        // button must exist and be enabled, while other modes start at once.
                        if (GameMode != GameModes.Reverse && GameMode != GameModes.Pathfinder || start != null && start.Enabled) Start(null);
                    }
                }
            }

            Microsoft.Xna.Framework.Input.MouseState mouseState = Input.Mouse.GetState();
            Microsoft.Xna.Framework.Vector2 dragged = new Microsoft.Xna.Framework.Vector2(), draggedOffmap = new Microsoft.Xna.Framework.Vector2(), cell = new Microsoft.Xna.Framework.Vector2(), mapStepCell = new Microsoft.Xna.Framework.Vector2(), mapCell = new Microsoft.Xna.Framework.Vector2(),
                offsetCell = Sprite.Layers[mapLayer].Viewport.Scale * (Settings.OrderTouchOffset / new Microsoft.Xna.Framework.Vector2(Sprite.Layers[mapLayer].Viewport.IsometricTranslation.X.X, Sprite.Layers[mapLayer].Viewport.IsometricTranslation.Y.Y) / Sprite.Layers[mapLayer].Base.Scale);
            // The OFFMAP pass runs first; the map pass then overwrites dragged, so after the loop
            // dragged holds map-layer coordinates.
            foreach (int layer in new int[] { OFFMAP, mapLayer })
            {
                // The mapSize terms cancel, so dragged equals the layer position minus half the
                // layer base size plus 0.5. With a base width of 10 and a pointer at 5, X is 0.5
                // and the cell floors to 0.
                dragged = Microsoft.Xna.Framework.Vector2.Transform(new Microsoft.Xna.Framework.Vector2(mouseState.X, mouseState.Y), Sprite.Layers[layer].FromViewport) -
                    0.5f * new Microsoft.Xna.Framework.Vector2(Sprite.Layers[layer].Base.Width - mapSize.X, Sprite.Layers[layer].Base.Height - mapSize.Y) - //если карта меньше основного слоя по ширине или высоте,
                    0.5f * mapSize + 0.5f * Microsoft.Xna.Framework.Vector2.One; //то сместим результат так, как будто карта находится в центре
                if (layer == OFFMAP)
                {
                    draggedOffmap = dragged;
                    // cell is the tray cell under the pointer; the pick-up search below also scans
                    // its eight neighbours.
                    cell = new Microsoft.Xna.Framework.Vector2((int)Math.Floor(dragged.X), (int)Math.Floor(dragged.Y));
                }
                else
                {
                    // mapStepCell is the map cell directly under the pointer and is used for
                    // hovering, picking and right-click removal.
                    mapStepCell = new Microsoft.Xna.Framework.Vector2((int)Math.Floor(dragged.X), (int)Math.Floor(dragged.Y));
                    // mapCell adds offsetCell, which is Settings.OrderTouchOffset converted to
                    // cells through the isometric axes and scales, so a dragged order lands beside
                    // the finger rather than under it.
                    mapCell = new Microsoft.Xna.Framework.Vector2((int)Math.Floor(dragged.X + offsetCell.X), (int)Math.Floor(dragged.Y + offsetCell.Y));
                }
            }

            // clearOrder marks that the dragged order ended or a map tile was lifted in this
            // frame, so later steps skip pick-up or placement.
            bool clearOrder = false;
            if (draggedOrder == null)
            {
                // putBack is reset whenever nothing is dragged, so each new drag must leave the
                // put-back zone again before a release can return the order.
                putBack = false;
            }
            else if (IsActive && draggedOrder != null)
            {
                float draggedLinePosition = float.NaN;
                foreach (System.Collections.Generic.KeyValuePair<Type, Microsoft.Xna.Framework.Vector2> typePosition in offmapPositions)
                    if (typePosition.Key.IsSubclassOf(typeof(Tile)))
                    {
                        // The put-back line sits 150 units above the tray row of the first
                        // Tile-derived type met in offmapPositions, converted into layer units by
                        // the base scale and isometric Y; without such a type it stays NaN and
                        // there is no put-back zone.
                        draggedLinePosition = typePosition.Value.Y - 150 / Sprite.Layers[OFFMAP].Base.Scale.Y / Sprite.Layers[OFFMAP].Viewport.IsometricTranslation.Y.Y; break;
                    }
                // The pointer counts as being in the put-back zone when its OFFMAP Y lies within
                // 0.5 of that line.
                if (!float.IsNaN(draggedLinePosition) && Math.Abs((Microsoft.Xna.Framework.Vector2.Transform(new Microsoft.Xna.Framework.Vector2(mouseState.X, mouseState.Y), Sprite.Layers[OFFMAP].FromViewport) -
                    0.5f * new Microsoft.Xna.Framework.Vector2(Sprite.Layers[OFFMAP].Base.Width - mapSize.X, Sprite.Layers[OFFMAP].Base.Height - mapSize.Y) - 0.5f * mapSize).Y - draggedLinePosition) <= 0.5f)
                {
                    if (putBackDraggedOrder != null)
                    {
                        // The PutBack marker is shown once the button is up or putBack is set, and
                        // hidden while the button is still held from the pick-up.
                        if (mouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released || putBack)
                        {
                            if (float.IsNaN(tutorial.X)) putBackDraggedOrder.Visible = true;
                        }
                        else putBackDraggedOrder.Visible = false;
                    }
                    if (float.IsNaN(tutorial.X))
                    {
                        Microsoft.Xna.Framework.Input.ButtonState mouseStateLeft = mouseState.LeftButton, lastMouseStateLeft = lastMouseState.LeftButton;
                        // A fresh press in the zone returns the order; a release returns it only
                        // once putBack is set, so the release ending a tray pick-up does not undo
                        // it.
                        if (lastMouseStateLeft != mouseStateLeft && (mouseStateLeft == Microsoft.Xna.Framework.Input.ButtonState.Pressed || mouseStateLeft == Microsoft.Xna.Framework.Input.ButtonState.Released && putBack))
                        {
                            PlayPutBackAnimation(draggedOrder);
                            ClearDraggedOrder(false);
                            clearOrder = true;
                        }
                    }
                }
                else
                {
                    if (putBackDraggedOrder != null) putBackDraggedOrder.Visible = false;
                    // Leaving the zone without a touch panel arms putBack, so a later release
                    // inside the zone will put the order back.
                    if (float.IsNaN(tutorial.X) && !Input.UseTouchPanel) putBack = true;
                }
            }

            bool showCanChangeOrder = false;

            if (!clearOrder && IsActive)
            {
                // Вычисляем перетаскиваемые фишки
                if (draggedOrder == null)
                {
                    bool adjustAlwaysAvailableOrders = false;
                    // The first pass searches only the map cell under the pointer; the second
                    // searches the tray cell and its eight neighbours.
                    foreach (bool dragMapFirst in new bool[] { true, false })
                        foreach (Microsoft.Xna.Framework.Vector2 dragCenter in (dragMapFirst ? new Microsoft.Xna.Framework.Vector2[] { Microsoft.Xna.Framework.Vector2.Zero } : new Microsoft.Xna.Framework.Vector2[] { Microsoft.Xna.Framework.Vector2.Zero, Microsoft.Xna.Framework.Vector2.UnitX, Microsoft.Xna.Framework.Vector2.One, Microsoft.Xna.Framework.Vector2.UnitY, new Microsoft.Xna.Framework.Vector2(-1, 1),
                            -Microsoft.Xna.Framework.Vector2.UnitX, -Microsoft.Xna.Framework.Vector2.One, -Microsoft.Xna.Framework.Vector2.UnitY, new Microsoft.Xna.Framework.Vector2(1, -1), }))
                            foreach (Tile tile in Tile.Tiles[dragMapFirst ? mapStepCell : cell + dragCenter])
                            {
                                // On the map the cell match alone is enough. In the tray, a tile
                                // must lie within half a cell of the pointer on both axes,
                                // measured against draggedOffmap minus 0.5.
                                bool dragTile = dragMapFirst || Math.Abs((tile.CurrentPosition - (draggedOffmap - 0.5f * Microsoft.Xna.Framework.Vector2.One)).X) < 0.5f && Math.Abs((tile.CurrentPosition - (draggedOffmap - 0.5f * Microsoft.Xna.Framework.Vector2.One)).Y) < 0.5f;
                                // During a tutorial (tutorial.X set), picking works only when
                                // tutorial.Y is also set.
                                if (float.IsNaN(tutorial.X) || !float.IsNaN(tutorial.Y))
                                    if (!viewingReplay && dragTile && dragMapFirst == (tile.Layer == mapLayer) && GameMode != GameModes.NonInteractive && double.IsNaN(endLevelGUI) && LoadAdditiveCount <= 0 && IsDraggable(tile.GetType()) && tile.Visible)
                                    {
                                        // A map tile under any Item cannot be taken.
                                        bool noItem = true;
                                        if (IsOnMap(tile.CurrentPosition, tile.Layer)) foreach (Tile tile2 in Tile.Tiles) if (tile2 != tile && tile2 is Item)
                                                {
                                                    // A movable item counts at its LastPosition during
                                                    // the first half of a simulation step, except in
                                                    // Reverse mode.
                                                    Microsoft.Xna.Framework.Vector2 tile2Position = (tile2 is MovableItem && SimulationStep < 0.5f && GameMode != GameModes.Reverse) ? ((MovableItem)tile2).LastPosition : tile2.CurrentPosition;
                                                    if (tile2Position == tile.CurrentPosition) { noItem = false; break; }
                                                }
                                        if (noItem)
                                        {
                                            // Hovering a free map tile turns on the
                                            // can-change-order markers below.
                                            if (IsOnMap(tile.CurrentPosition, tile.Layer)) showCanChangeOrder = true;
                                            if (mouseState.LeftButton != lastMouseState.LeftButton && mouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed)
                                            {
                                                ShowPicked("Picked" + (IsOnMap(tile.CurrentPosition, tile.Layer) ? "Map" : ""), tile);
                                                if (IsOnMap(tile.CurrentPosition, tile.Layer))
                                                {
                                                    if (!IsControlled && tile is AlwaysAvailableOrder) adjustAlwaysAvailableOrders = true;
                                                    // Lifting from the map sets lastReplaySteps to
                                                    // steps, which disables forward replay. It also
                                                    // drops history after this step and records the
                                                    // removal (flag true) at the current step.
                                                    lastReplaySteps = steps;
                                                    OrderHistory.Clear(steps + 1);
                                                    OrderHistory.Record(steps, tile, true);
                                                    // clearOrder stops the placement code later in this
                                                    // frame from dropping the order straight back.
                                                    clearOrder = true;
                                                    // The map tile is moved off the map, so placement
                                                    // can later find it by name among off-map tiles.
                                                    tile.CurrentPosition = OFFMAPPOSITION;
                                                }
                                                tile.Visible = false;
                                                // The drag visuals are new particles on the
                                                // DRAGGEDORDER layer; the CantPlace markers draw 640
                                                // above the order and PutBack 704 above it.
                                                draggedOrder = new Particle(tile.Name, tile.ContentFolder) { Layer = DRAGGEDORDER, DrawOrder = 0xA00000 };
                                                cantPlaceDraggedOrder = new Particle("CantPlace", "") { Layer = DRAGGEDORDER, DrawOrder = draggedOrder.DrawOrder + 640 };
                                                cantPlaceDraggedOrderBlocked = new Particle("CantPlaceBlocked", "") { Layer = DRAGGEDORDER, DrawOrder = draggedOrder.DrawOrder + 640, Visible = false };
                                                putBackDraggedOrder = new Particle("PutBack", "") { Layer = DRAGGEDORDER, DrawOrder = draggedOrder.DrawOrder + 704, Visible = false };
                                                orderFloor = new Particle("OrderFloor_" + draggedOrder.Name, "") { Layer = DRAGGEDORDER };
                                                // leftButtonDown keeps the press point in map
                                                // coordinates for the drag-distance test on release.
                                                leftButtonDown = dragged;
                                                break;
                                            }
                                        }
                                    }
                            }
                    // Always-available orders are adjusted once after the search, and only when
                    // such an order left the map without player control.
                    if (adjustAlwaysAvailableOrders) AdjustAlwaysAvailableOrders();
                }
            }
            else clearOrder = false;
            if (showCanChangeOrder)
            {
                // The hover markers are created once, only without a touch panel, and reused until
                // the hover ends.
                if (!Input.UseTouchPanel)
                {
                    if (canChangeOrder == null) canChangeOrder = new Particle("CanChangeOrder", "") { Layer = DRAGGEDORDER, DrawOrder = 0xA00280 };
                    if (canChangeOrderMap == null) canChangeOrderMap = new Particle("CanChangeOrderMap", "") { DrawOrder = 0x400000 };
                }
            }
            else
            {
                if (canChangeOrder != null) { canChangeOrder.Dispose(); canChangeOrder = null; }
                if (canChangeOrderMap != null) { canChangeOrderMap.Dispose(); canChangeOrderMap = null; }
            }
            // The pointer marker is offset by half the sum of the isometric axes, and the map
            // marker sits on mapStepCell.
            if (canChangeOrder != null) canChangeOrder.Position = dragged - 0.5f * (Sprite.Layers[mapLayer].Viewport.IsometricTranslation.X + Sprite.Layers[mapLayer].Viewport.IsometricTranslation.Y);
            if (canChangeOrderMap != null) canChangeOrderMap.Position = mapStepCell;

            bool noTileAtMapCell = true;
            Microsoft.Xna.Framework.Vector2 draggedCanBePlacedAt = new Microsoft.Xna.Framework.Vector2(float.NaN, float.NaN);
            if (draggedOrder != null)
            {
                // All drag particles share one position: the pointer, shifted by half the
                // isometric diagonal plus the touch offset.
                orderFloor.Position = draggedOrder.Position = putBackDraggedOrder.Position = cantPlaceDraggedOrderBlocked.Position = cantPlaceDraggedOrder.Position = dragged - 0.5f * (Sprite.Layers[mapLayer].Viewport.IsometricTranslation.X + Sprite.Layers[mapLayer].Viewport.IsometricTranslation.Y) + offsetCell;
                if (IsOnMap(dragged))
                {
                    // The target needs some tile already at mapCell, and only the first tile found
                    // there is examined.
                    foreach (Tile tile in Tile.Tiles) if (tile.CurrentPosition == mapCell)
                        {
                            noTileAtMapCell = false;
                            bool itemAtMapCell = false;
                            foreach (Tile tile2 in Tile.Tiles) if (tile2 is Item)
                                {
                                    Microsoft.Xna.Framework.Vector2 tile2Position = (tile2 is MovableItem && SimulationStep < 0.5f && GameMode != GameModes.Reverse) ? ((MovableItem)tile2).LastPosition : tile2.CurrentPosition;
                                    if (tile2Position == mapCell) { itemAtMapCell = true; break; }
                                }
                            // An Item on the cell blocks placement, using the same LastPosition
                            // rule as pick-up.
                            if (itemAtMapCell) break;
                            draggedCanBePlacedAt = mapCell; break;
                        }
                }
            }
            if (float.IsNaN(draggedCanBePlacedAt.X))
            {
                if (valid != null) { valid.Dispose(); valid = null; }
                // With no tile under mapCell, or no drag at all, the plain CantPlace marker is
                // used and no map marker is shown.
                if (noTileAtMapCell)
                {
                    if (invalid != null) { invalid.Dispose(); invalid = null; }
                    if (cantPlaceDraggedOrder != null) cantPlaceDraggedOrder.Visible = true;
                    if (cantPlaceDraggedOrderBlocked != null) cantPlaceDraggedOrderBlocked.Visible = false;
                }
                else
                {
                    // A covered but occupied cell gets the Invalid map marker and the Blocked
                    // variant on the dragged order.
                    if (invalid == null) invalid = new Particle("Invalid", "") { DrawOrder = 0x400000 };
                    if (cantPlaceDraggedOrder != null) cantPlaceDraggedOrder.Visible = false;
                    if (cantPlaceDraggedOrderBlocked != null) cantPlaceDraggedOrderBlocked.Visible = true;
                }
            }
            else
            {
                if (valid == null) valid = new Particle("Valid", "") { DrawOrder = 0x400000 };
                if (invalid != null) { invalid.Dispose(); invalid = null; }
                cantPlaceDraggedOrder.Visible = cantPlaceDraggedOrderBlocked.Visible = false;
                valid.Position = draggedCanBePlacedAt;
                // During a tutorial, only the tutorial's cell accepts the order.
                if (float.IsNaN(tutorial.X) || draggedCanBePlacedAt == tutorial)
                    if (IsActive && !clearOrder)
                    {
                        Microsoft.Xna.Framework.Input.ButtonState mouseStateLeft = mouseState.LeftButton, lastMouseStateLeft = lastMouseState.LeftButton;
                        // A fresh press drops the order. A release drops it only after a recorded
                        // press and a move of at least 2 screen pixels: with a scale of 40×40 the
                        // threshold is 4/1600, that is 0.05 cells squared apart.
                        if (lastMouseStateLeft != mouseStateLeft && (mouseStateLeft == Microsoft.Xna.Framework.Input.ButtonState.Pressed || mouseStateLeft == Microsoft.Xna.Framework.Input.ButtonState.Released && !float.IsNaN(leftButtonDown.X) && (leftButtonDown - dragged).LengthSquared() >= 4f / (Sprite.Layers[mapLayer].Base.Scale.X * Sprite.Layers[mapLayer].Base.Scale.Y)))
                        {
                            bool adjustAlwaysAvailableOrders = false;
                            // The first off-map tile with the dragged order's name is the hidden
                            // source; it is placed, and the placement is recorded with the flag
                            // false.
                            foreach (Tile tile in Tile.Tiles) if (tile.Name == draggedOrder.Name && !IsOnMap(tile.CurrentPosition, tile.Layer))
                                {
                                    // A movable item also gets its Position set, not just its
                                    // CurrentPosition.
                                    if (tile is MovableItem) tile.Position = draggedCanBePlacedAt;
                                    tile.CurrentPosition = draggedCanBePlacedAt;
                                    if (!IsControlled && tile is AlwaysAvailableOrder) adjustAlwaysAvailableOrders = true;
                                    lastReplaySteps = steps;
                                    OrderHistory.Clear(steps + 1);
                                    OrderHistory.Record(steps, tile, false);
                                    tile.Layer = mapLayer;
                                    tile.Visible = true;
                                    ShowPicked("PlacedMap", tile);
                                    break;
                                }
                            if (adjustAlwaysAvailableOrders) AdjustAlwaysAvailableOrders();
                            ClearDraggedOrder(false);
                        }
                    }
            }
            if (invalid != null) invalid.Position = mapCell;
            // Clearing leftButtonDown on release means a drop-by-release needs a press seen during
            // the drag.
            if (mouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released) leftButtonDown = new Microsoft.Xna.Framework.Vector2(float.NaN, float.NaN);
            // Discarding needs no tutorial, except on a touch panel where lifting the finger while
            // an order is still dragged also discards it.
            if (float.IsNaN(tutorial.X) || draggedOrder != null && Input.UseTouchPanel && mouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released)
                if (!viewingReplay && IsActive)
                {
                    Microsoft.Xna.Framework.Input.ButtonState mouseStateRight = mouseState.RightButton, lastMouseStateRight = lastMouseState.RightButton;
                    if (lastMouseStateRight != mouseStateRight && mouseStateRight == Microsoft.Xna.Framework.Input.ButtonState.Pressed || (draggedOrder != null && Input.UseTouchPanel && mouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released))
                    {
                        if (draggedOrder != null)
                        {
                            ShowPicked("Discarded", draggedOrder);
                            PlayPutBackAnimation(draggedOrder);
                            ClearDraggedOrder(false);
                        }
                        else
                        {
                            bool adjustAlwaysAvailableOrders = false;
                            // Right-click on a map cell sends a draggable tile there back to the
                            // tray, recording the removal like a pick-up.
                            foreach (Tile tile in Tile.Tiles) if (double.IsNaN(endLevelGUI) && LoadAdditiveCount <= 0 && IsDraggable(tile.GetType()) && IsOnMap(tile.CurrentPosition, tile.Layer) && tile.CurrentPosition == mapStepCell)
                                {
                                    bool noItem = true;
                                    foreach (Tile tile2 in Tile.Tiles) if (tile2 != tile && tile2 is Item)
                                        {
                                            Microsoft.Xna.Framework.Vector2 tile2Position = (tile2 is MovableItem && SimulationStep < 0.5f && GameMode != GameModes.Reverse) ? ((MovableItem)tile2).LastPosition : tile2.CurrentPosition;
                                            if (tile2Position == mapStepCell) { noItem = false; break; }
                                        }
                                    // An Item on the cell stops the whole search, not just this
                                    // tile.
                                    if (!noItem) break;
                                    ShowPicked("DiscardedMap", tile);
                                    PlayPutBackAnimation(tile);
                                    tile.Visible = false;
                                    if (!IsControlled && tile is AlwaysAvailableOrder) adjustAlwaysAvailableOrders = true;
                                    lastReplaySteps = steps;
                                    OrderHistory.Clear(steps + 1);
                                    OrderHistory.Record(steps, tile, true);
                                    tile.CurrentPosition = OFFMAPPOSITION;
                                }
                            if (adjustAlwaysAvailableOrders) AdjustAlwaysAvailableOrders();
                        }
                    }
                }
            if (double.IsNaN(endLevelGUI))
            {
                if (Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Escape) && !lastKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Escape))
                {
                    // Escape raises EscapePressed with a null argument, only on a fresh press and
                    // only without the end-level GUI.
                    if (EscapePressed != null) EscapePressed(null);
                }
            }

            // Если уровень пройден, то ждем и закрываем уровень должным образом
            if (!double.IsNaN(endLevelGUI) && Result == Results.Won && !editorLaunched)
            {
                if (!float.IsNaN(tutorial.X) && GroupedLevelWon != null)
                {
                    GroupedLevelWon(Result);
                    // Positive infinity keeps endLevelGUI not NaN, so the rest of this method
                    // still treats the end-level GUI as shown.
                    endLevelGUI = double.PositiveInfinity;
                    Input.Enabled = true;
                }
                else
                {
                    bool clickedByConfirm = false;
                    Input.Enabled = true;
                    // Bits 0, 1 and 2 stand for the left, middle and right buttons.
                    for (int i = 0; i < 3; i++)
                    {
                        Microsoft.Xna.Framework.Input.ButtonState mButtonState = i == 0 ? Input.Mouse.GetState().LeftButton : i == 1 ? Input.Mouse.GetState().MiddleButton : Input.Mouse.GetState().RightButton,
                                                                   lastMButtonState = i == 0 ? lastMouseState.LeftButton : i == 1 ? lastMouseState.MiddleButton : lastMouseState.RightButton;
                        // A release confirms only if its press was recorded in
                        // endLevelGUIMouseButtons since the GUI appeared, so a button held over
                        // from play does not confirm.
                        if (mButtonState == Microsoft.Xna.Framework.Input.ButtonState.Released && lastMButtonState == Microsoft.Xna.Framework.Input.ButtonState.Pressed && (endLevelGUIMouseButtons & (1 << i)) != 0)
                            clickedByConfirm = true;
                        // Each fresh press sets its bit; the mask is cleared whenever this
                        // end-of-level branch is not active.
                        if (mButtonState == Microsoft.Xna.Framework.Input.ButtonState.Pressed && lastMButtonState == Microsoft.Xna.Framework.Input.ButtonState.Released)
                            endLevelGUIMouseButtons |= 1 << i;
                    }
                    if (!clickedByConfirm)
                    {
                        // Any key pressed in this frame but not in the last one also confirms.
                        foreach (Microsoft.Xna.Framework.Input.Keys key in Input.Keyboard.GetState().GetPressedKeys())
                            if (!lastKeyState.IsKeyDown(key)) { clickedByConfirm = true; break; }
                    }
                    if (Result == Results.Won)
                    {
                        // Result is always Won in this branch, so Input stays enabled only while
                        // the states above are read.
                        Input.Enabled = false;
                    }
                    if (clickedByConfirm && endLevelGUI <= 0)
                    {
                        // EndLevel is delayed through DrawEnds: count is decremented before the
                        // test, so the first nine calls return and the tenth unhooks the handler
                        // and ends the level.
                        int count = 10;
                        System.Action<Microsoft.Xna.Framework.GameTime> endLevelLater = null;
                        endLevelLater = delegate (Microsoft.Xna.Framework.GameTime time)
                        {
                            if (--count > 0) return;
                            DrawEnds -= endLevelLater;
                            this.EndLevel(false, time);
                        };
                        base.DrawEnds += endLevelLater;
                    }
                }
            }
            else endLevelGUIMouseButtons = 0;

            if (!float.IsNaN(timeLimit))
            {
                // A NaN timeLimit means no limit; time runs down only while Simulating and is
                // clamped at zero.
                if (Simulating) timeLimit -= (float)gameTime.ElapsedGameTime.TotalSeconds;
                if (timeLimit < 0)
                {
                    timeLimit = 0;
                }
                {
                    int seconds = (int)timeLimit;
                    // The time is shown as minutes:seconds from the whole seconds left, for
                    // example 125.7 becomes "2:05".
                    Sprite.DrawString(Sprite.DefaultFont, seconds / 60 + ":" + (seconds % 60).ToString("D2"), Microsoft.Xna.Framework.Vector2.Zero,
                        Sprite.HorizontalAlignment.Center, Sprite.VerticalAlignment.Top, Microsoft.Xna.Framework.Color.White, 0, Microsoft.Xna.Framework.Vector2.One, GUI);
                }
            }
            // The step count shown is steps − 1 floored at zero, and the text with the minimum is
            // used when stepsLimit is nonzero.
            if (GameMode != GameModes.NonInteractive) Localization.Assign("StepsDisplay", string.Format(Localization.Translate(stepsLimit != 0 ? "StepsDisplayWithMinimum" : "StepsDisplayWithoutMinimum"), Math.Max(steps - 1, 0), stepsLimit));
            // The red debug overlay needs a font, Game.Frequency other than -1, and no static
            // background with frames.
            if (Sprite.DefaultFont != null && Game.Frequency != -1f &&
                (StaticBackground == null || StaticBackground.FrameCount == 0))
            {
                Sprite.DrawString(Sprite.DefaultFont, "FPS: " + FPS, Microsoft.Xna.Framework.Vector2.Zero, Sprite.HorizontalAlignment.Left, Sprite.VerticalAlignment.Bottom, Microsoft.Xna.Framework.Color.Red,
                    0f, 2 * Microsoft.Xna.Framework.Vector2.One, GUI);
                Sprite.DrawString(Sprite.DefaultFont, "                 (" + WorstFPS + ")" + Sample.GetAll(), Microsoft.Xna.Framework.Vector2.Zero,
                    Sprite.HorizontalAlignment.Left, Sprite.VerticalAlignment.Bottom, Microsoft.Xna.Framework.Color.Red, 0f, 2 * Microsoft.Xna.Framework.Vector2.One, GUI);
                if (Microsoft.Xna.Framework.Graphics.TextureSections.TextureMapsMemory != 0 || Microsoft.Xna.Framework.Graphics.TextureSections.ImagesMemory != 0)
                {
                    // Memory counters are shown in MiB (divided by 2^20), stacked 2, 4 and 6 font
                    // heights up to fit the doubled text scale.
                    Sprite.DrawString(Sprite.DefaultFont, "TM: " + Microsoft.Xna.Framework.Graphics.TextureSections.TextureMapsMemory / 1048576uL, 2 * Sprite.DefaultFont.MeasureString(" ").Y * Microsoft.Xna.Framework.Vector2.UnitY,
                        Sprite.HorizontalAlignment.Left, Sprite.VerticalAlignment.Bottom, Microsoft.Xna.Framework.Color.Red, 0f, 2 * Microsoft.Xna.Framework.Vector2.One, GUI);
                    Sprite.DrawString(Sprite.DefaultFont, "IM: " + Microsoft.Xna.Framework.Graphics.TextureSections.ImagesMemory / 1048576uL, 4 * Sprite.DefaultFont.MeasureString(" ").Y * Microsoft.Xna.Framework.Vector2.UnitY,
                        Sprite.HorizontalAlignment.Left, Sprite.VerticalAlignment.Bottom, Microsoft.Xna.Framework.Color.Red, 0f, 2 * Microsoft.Xna.Framework.Vector2.One, GUI);
                    // The ratio is texture-map memory over image memory minus one, so 150 MiB
                    // against 100 MiB shows 0.5.
                    Sprite.DrawString(Sprite.DefaultFont, "Ratio: " + string.Format("{0:F1}", (double)Microsoft.Xna.Framework.Graphics.TextureSections.TextureMapsMemory / Microsoft.Xna.Framework.Graphics.TextureSections.ImagesMemory - 1), 6 * Sprite.DefaultFont.MeasureString(" ").Y * Microsoft.Xna.Framework.Vector2.UnitY,
                        Sprite.HorizontalAlignment.Left, Sprite.VerticalAlignment.Bottom, Microsoft.Xna.Framework.Color.Red, 0f, 2 * Microsoft.Xna.Framework.Vector2.One, GUI);
                }
            }
        }
    }
}
