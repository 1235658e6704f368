/*
 * Sets the game up once content can be loaded. It builds a sorted list of level paths and attaches
 * the per-step handlers that record state, count steps and decide wins and losses. It then reads
 * and normalizes the settings files, sizes the sprite layers, and either shows a black
 * tap-to-start cover or loads the first level directly. MainMenu chooses a target level index and
 * passes a relative move to ChangeLevel, which wraps that move and calls LoadLevel to read the
 * .lvl and .dcr data. NewLevel tears down tiles, particles and markers, and resets the shared
 * fields (steps, limits, Result, GameState, level) that the step handlers read. Start switches
 * between running and paused and swaps the start button's assets to match the new state.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using System.Reflection;
using SDKs;

namespace Game
{
    public partial class GameApp : Game
    {
        protected override void LoadContent()
        {
            base.LoadContent();
            // Translated titles use underscores in place of spaces, so they are converted back
            // here for display.
            base.Window.Title = Localization.Translate("Game Title").Replace("_", " ");

            // Level files under the content root are stored with the root prefix so the sort below
            // can strip it. Level files found in the parent folder are used only when the content
            // root has none.
            List<string> levelsList = new List<string>();
            foreach (string item in base.GetFiles("", "lvl"))
            {
                levelsList.Add(Content.RootDirectory + '\\' + item);
            }
            if (levelsList.Count == 0)
            {
                foreach (string item in base.GetFiles("..", "lvl"))
                {
                    // Each path from the parent folder loses its first three characters, the
                    // length of the "..\" prefix that is added back below.
                    levelsList.Add(item.Substring(3));
                }
            }
            // The sort uses ordinal comparison on names with the content-root prefix removed, so
            // root and parent entries sort together by their bare names.
            levelsList.Sort((string lhs, string rhs) =>
            {
                lhs = lhs.StartsWith(Content.RootDirectory + '\\') ? lhs.Substring((Content.RootDirectory + '\\').Length) : lhs;
                rhs = rhs.StartsWith(Content.RootDirectory + '\\') ? rhs.Substring((Content.RootDirectory + '\\').Length) : rhs;
                return string.CompareOrdinal(lhs, rhs);
            });

            // Entries from the content root lose their prefix, and entries from the parent folder
            // gain "..\". With RootDirectory "Content", "Content\b.lvl" becomes "b.lvl" and
            // "a.lvl" becomes "..\a.lvl". MainMenu and LoadLevel both rely on this "..\" form.
            for (int i = 0; i < levelsList.Count; ++i)
            {
                if (levelsList[i].StartsWith(Content.RootDirectory + '\\'))
                {
                    levelsList[i] = levelsList[i].Substring(Content.RootDirectory.Length + 1);
                }
                else
                {
                    levelsList[i] = "..\\" + levelsList[i];
                }
            }
            levels = levelsList.AsReadOnly();
            // With no level files, level keeps its current value and the levels list stays empty.
            // ChangeLevel then treats every move as 0.
            if (levels.Count > 0)
            {
                level = levels[0];
            }

            // A state snapshot is recorded each step only in interactive play, while the level is
            // undecided, under control and not during a replay. The snapshot is keyed by the
            // current step count and tile folder.
            SimulationStep0 += (gameTime) => { if (GameMode != GameModes.NonInteractive && Result == Results.None && IsControlled && !viewingReplay) { StateBuffer.Instance.Record(steps, tileContentFolder); } };
            SimulationStep0 += (gameTime) =>
            {
                // This delegate captures only this, so each new instance compares equal to the
                // previous one. The -= followed by += therefore keeps exactly one step counter on
                // SimulationStep1, however many steps run.
                Action<GameTime> countStep = (gameTime0) =>
                {
                    steps += 1;
                };
                SimulationStep1 -= countStep;
                SimulationStep1 += countStep;

                // When the step limit is reached, or time has run out, the win check is skipped.
                // Only timeLimit == 0 sets Lost. NewLevel sets timeLimit to NaN, which never
                // equals 0, so this branch stays inactive until a level assigns a limit.
                if ((stepsLimit > 0 && steps == stepsLimit) || (timeLimit == 0))
                {
                    if (timeLimit == 0) { Result = Results.Lost;}
                }
                else if (GameMode == GameModes.Pathfinder)
                {
                    bool noneLeft = true;
                    // NoMoney looks for Money tiles and NoCrates looks for Crate tiles. Any other
                    // condition leaves type null, and the level is then never won by this check.
                    Type type = WinningCondition == WinningConditions.NoMoney ? typeof(Money) : WinningCondition == WinningConditions.NoCrates ? typeof(Crate) : null;
                    if (type == null) { noneLeft = false; }
                    else
                    {
                        foreach (Tile item in Tile.Tiles)
                        {
                            // Subclasses count as well, so one remaining tile of the type or a
                            // type derived from it blocks the win.
                            if (item.GetType() == type || item.GetType().IsSubclassOf(type))
                            {
                                noneLeft = false;
                                break;
                            }
                        }
                    }

                    if (noneLeft)
                    {
                        Result = Results.Won;
                    }
                }
            };
            Preloading = "";

            Sprite.DefaultFont = base.ContentLoad<SpriteFont>("DefaultFont");
            
            // Copies the clipping size, base width and height, and scale from the MAP layer to
            // another layer. This keeps every non-GUI layer on the same coordinate frame as the
            // map.
            Action<Sprite.LayerValue> copyMapLayer = (layer) =>
            {
                layer.ClippingSize = Sprite.Layers[MAP].ClippingSize;
                layer.Base.Width = Sprite.Layers[MAP].Base.Width;
                layer.Base.Height = Sprite.Layers[MAP].Base.Height;
                layer.Base.Scale = Sprite.Layers[MAP].Base.Scale;
            };

            // These defaults are set before the settings files are read, so the files can override
            // them. A Z of 1 gives the off-map layer a viewport scale of 1 further down.
            Settings.DraggableDistancesAndScaleAndMaxWidth.Z = 1;
            Settings.TextCharactersPerSecond = 10;

            // Settings are read in this order: the general file before the platform file, and for
            // each the parent-folder copy before the local one.
            LoadSettings("..\\Settings.ini", Settings);
            LoadSettings("Settings.ini", Settings);
            LoadSettings("..\\PlatformSettings.ini", Settings);
            LoadSettings("PlatformSettings.ini", Settings);

            // When a non-positive entry is found, it is dropped together with every entry before
            // it, and the scan restarts from the beginning. For example, [2, 0, 3] becomes [3].
            for (int i = 0; i < Settings.AllowedScalings.Count; ++i)
            {
                if (Settings.AllowedScalings[i] <= 0)
                {
                    Settings.AllowedScalings.RemoveRange(0, i + 1);
                    i = -1;
                }
            }

            // A zero base size falls back to the current viewport size in pixels.
            if (Settings.BaseSize == Vector2.Zero)
            {
                Settings.BaseSize = new Vector2(base.GraphicsDevice.Viewport.Width, base.GraphicsDevice.Viewport.Height);
            }
            PreloadContent = Settings.Preload;

            TextureSections.PixelScale = Settings.PixelScale;

            Input.UseTouchPanel = Settings.TouchPanel;

            Sprite.EmptyTexture = base.ContentLoad<TextureSections>("Empty_0");

            // Editor-only decorative tile mappings are merged in before the "_Idle" normalization
            // below, so their keys are normalized as well.
            if (editorLaunched)
            {
                foreach (var item in Settings.EditorAttachedDecorativeTiles)
                {
                    Settings.AttachedDecorativeTiles[item.Key] = item.Value;
                }
            }

            SoundsVolume = UserSettings.SoundsVolume;
            MusicVolume = UserSettings.MusicVolume;
            AmbientVolume = UserSettings.AmbientVolume;

            // Keys are copied out, the collection is cleared and the keys are written back with a
            // trailing "_Idle" removed, so "Hero_Idle" is stored as "Hero". If both "Hero" and
            // "Hero_Idle" are present, the one enumerated later overwrites the other.
            Dictionary<string, float> animationSpeedMultipliers = new Dictionary<string,float>();
            foreach (var item in Settings.AnimationSpeedMultipliers)
            {
                animationSpeedMultipliers[item.Key] = item.Value;
            }
            Settings.AnimationSpeedMultipliers.Clear();
            foreach (var item in animationSpeedMultipliers)
            {
                string name = item.Key;
                if (EndsWith(name, "_Idle"))
                {
                    name = name.Substring(0, name.Length - "_Idle".Length);
                }
                Settings.AnimationSpeedMultipliers[name] = item.Value;
            }

            Dictionary<string, string> attachedDecorativeTiles = new Dictionary<string, string>();
            foreach (var item in Settings.AttachedDecorativeTiles)
            {
                attachedDecorativeTiles[item.Key] = item.Value;
            }
            Settings.AttachedDecorativeTiles.Clear();
            foreach (var item in attachedDecorativeTiles)
            {
                string name = item.Key;
                if (EndsWith(name, "_Idle"))
                {
                    name = name.Substring(0, name.Length - "_Idle".Length);
                }
                Settings.AttachedDecorativeTiles[name] = item.Value;
            }

            // The normalized collections are handed to the sprite batch classes here, so this
            // assignment must come after the rewriting above.
            SortedSpriteBatch.AnimationSpeedMultipliers = Settings.AnimationSpeedMultipliers;
            StateBuffer.MaxSize = Settings.MaxReplaysBytes;
            InternedSortedSpriteBatch.MaxDelayedDisposals = Settings.InternedSortedSpriteBatchMaxDelayedDisposals;
            InternedSortedSpriteBatch.DisposalsPerSecond = Settings.InternedSortedSpriteBatchDisposalsPerSecond;
            AttachedDecorativeTilesAnchoringSortedSpriteBatch.AttachedDecorativeTiles = Settings.AttachedDecorativeTiles;
            
            // A trailing backslash is appended so tile folder and asset names can be joined by
            // plain concatenation. For example, "Tiles" becomes "Tiles\".
            if (Settings.DefaultTileSet != null && !Settings.DefaultTileSet.EndsWith("\\"))
            {
                Settings.DefaultTileSet += '\\';
            }
            SortedSpriteBatch.DefaultContentFolder = tileContentFolder = Settings.DefaultTileSet;

            try
            {
                // The enum name is parsed case-sensitively. A missing or unknown value is ignored,
                // and the previous sorting order stays in place.
                SortedSpriteBatch.HorizontalSortingOrder = (SortedSpriteBatch.HorizontalSortingOrderValue)Enum.Parse(typeof(SortedSpriteBatch.HorizontalSortingOrderValue), Settings.SortedSpriteBatchHorizontalSortingOrder, false);
            }
            catch (Exception) { }
            // Each key is a font asset name, and each value holds two invariant-culture numbers:
            // the spacing, then a line offset multiplier. For example, "1.5 0.8". A font that
            // fails to load or parse is skipped without affecting the others.
            foreach (var item in Settings.FontSpacing)
            {
                try
                {
                    SpriteFont font = base.ContentLoad<SpriteFont>(item.Key);
                    string[] parts = item.Value.Split();
                    font.Spacing = float.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
                    SettingsValue.FontSpacingInfo.LineOffsetMultipliers[font] = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception) { }
            }

            // Each entry is "r g b a" as integers. Only as many entries are used as
            // GroupedItem.Colors has slots. There is no try block here, so a malformed entry
            // throws.
            for (int i = 0; i < Math.Min(Settings.GroupColors.Count, GroupedItem.Colors.Length); ++i)
            {
                string[] colorString = Settings.GroupColors[i].Split();
                GroupedItem.Colors[i] = new Color(int.Parse(colorString[0]), int.Parse(colorString[1]), int.Parse(colorString[2]), int.Parse(colorString[3]));
            }

            // Each entry is a space-separated list of keywords, each followed by its arguments.
            // For example, "Font Counter Color 255 255 255 128 Position 10 20 Scale 0.5".
            // Unrecognized tokens are skipped one at a time.
            foreach (string item in Settings.DraggableCounter)
            {
                string[] values = item.Split();
                for (int i = 0; i < values.Length; ++i)
                {
                    if (values[i] == "Font")
                    {
                        try
                        {
                            SettingsValue.DraggableCounterInfo.Font = base.ContentLoad<SpriteFont>(values[i + 1]);
                            ++i;
                        }
                        catch (Exception) { }
                    }
                    else if (values[i] == "Color")
                    {
                        try
                        {
                            // The three-component colour is applied first, and the index is
                            // advanced past it. If a fourth number follows, it replaces the colour
                            // with an RGBA value. If the fourth number is absent or unparsable,
                            // the exception leaves the opaque colour in place and scanning resumes
                            // after the three numbers.
                            SettingsValue.DraggableCounterInfo.Color = new Color(int.Parse(values[i + 1]), int.Parse(values[i + 2]), int.Parse(values[i + 3]));
                            i += 3;
                            SettingsValue.DraggableCounterInfo.Color = new Color(int.Parse(values[i - 2]), int.Parse(values[i - 1]), int.Parse(values[i]), int.Parse(values[i + 1]));
                            ++i;
                        }
                        catch (Exception) { }
                    }
                    else if (values[i] == "Position")
                    {
                        try
                        {
                            SettingsValue.DraggableCounterInfo.Position = new Vector2(float.Parse(values[i + 1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(values[i + 2], System.Globalization.CultureInfo.InvariantCulture));
                            i += 2;
                        }
                        catch (Exception) { }
                    }
                    else if (values[i] == "Scale")
                    {
                        try
                        {
                            SettingsValue.DraggableCounterInfo.Scale = float.Parse(values[i + 1], System.Globalization.CultureInfo.InvariantCulture);
                            ++i;
                        }
                        catch (Exception) { }
                    }
                }
            }

            // Shared handler for the Enable change events. It animates a marker from the source
            // character to the single character of the target type.
            Action<Character, Type> showCharacterChange = (source, targetType) =>
            {
                if (IsControlled)
                {
                    Character target = null;
                    // If more than one tile derives from the target type, the handler returns
                    // without animating anything.
                    foreach (Tile item in Tile.Tiles)
                    {
                        if (item.GetType().IsSubclassOf(targetType))
                        {
                            if (target != null) { return; }
                            target = (Character)item;
                        }
                    }
                    if (source != null && target != null)
                    {
                        Particle characterChangeSource = new Particle("CharacterChangeSource", "");
                        characterChangeSource.Position = source.Position;
                        Particle characterChangeTrail = null;
                        // The timer starts at minus the latency (|X|) and rises by the
                        // milliseconds component of each frame's elapsed time. The trail first
                        // appears when the timer reaches zero.
                        float elapsedTime = -Math.Abs(Settings.CharacterChangeLatencyAndDuration.X);
                        Action<GameTime> showEnableChanged = null;
                        showEnableChanged = (gameTime) =>
                        {
                            elapsedTime += gameTime.ElapsedGameTime.Milliseconds;
                            if (characterChangeTrail == null && elapsedTime >= 0)
                            {
                                characterChangeTrail = new Particle();
                                // The interpolated position is snapped down to a grid whose cell
                                // size is CharacterChangeTrail.X. It is then reduced to a
                                // direction that picks the sprite suffix.
                                characterChangeTrail.Position = Vector2.Lerp(source.Position, target.Position, (elapsedTime - Math.Abs(Settings.CharacterChangeLatencyAndDuration.X)) / 1000);
                                characterChangeTrail.Position = Vector2.Floor(characterChangeTrail.Position / new Vector2(Settings.CharacterChangeTrail.X)) * new Vector2(Settings.CharacterChangeTrail.X);
                                string spriteName = "CharacterChangeTrail";
                                // In diagonal-only mode the direction is folded into X - Y. If it
                                // matches neither end of the source and target X range, the
                                // animation is removed and the level is reloaded from its cached
                                // content.
                                if (IsometricPosition.DiagonalOnly != -1)
                                {
                                    characterChangeTrail.Position = new Vector2(characterChangeTrail.Position.X - characterChangeTrail.Position.Y, 0);
                                    if (characterChangeTrail.Position.X == Math.Min(source.Position.X, target.Position.X))
                                    {
                                        spriteName += "NE";
                                    }
                                    else if (characterChangeTrail.Position.X == Math.Max(source.Position.X, target.Position.X))
                                    {
                                        spriteName += "SW";
                                    }
                                    else
                                    {
                                        base.DrawEnds -= showEnableChanged;
                                        characterChangeSource.Dispose();
                                        ChangeLevel(0);
                                        return;
                                    }
                                }
                                else if (IsometricPosition.OrthogonalOnly != -1)
                                {
                                    // In orthogonal-only mode, after an optional axis swap, only
                                    // the four unit vectors map to N, S, W or E. Any other value
                                    // aborts the animation and reloads the level, as in the
                                    // diagonal branch.
                                    if (IsometricPosition.SwappedAxes != -1)
                                    {
                                        characterChangeTrail.Position = new Vector2(characterChangeTrail.Position.Y, characterChangeTrail.Position.X);
                                    }
                                    if (characterChangeTrail.Position.X == 1 && characterChangeTrail.Position.Y == 0)
                                    {
                                        spriteName += "N";
                                    }
                                    else if (characterChangeTrail.Position.X == -1 && characterChangeTrail.Position.Y == 0)
                                    {
                                        spriteName += "S";
                                    }
                                    else if (characterChangeTrail.Position.X == 0 && characterChangeTrail.Position.Y == -1)
                                    {
                                        spriteName += "W";
                                    }
                                    else if (characterChangeTrail.Position.X == 0 && characterChangeTrail.Position.Y == 1)
                                    {
                                        spriteName += "E";
                                    }
                                    else
                                    {
                                        base.DrawEnds -= showEnableChanged;
                                        characterChangeSource.Dispose();
                                        ChangeLevel(0);
                                        return;
                                    }
                                }
                                if (IsometricPosition.OpposingYAxes == -1)
                                {
                                    characterChangeTrail.Position *= new Vector2(-1, 1);
                                }
                                // The direction is converted into a start point measured back from
                                // the target. The sprite is loaded from the current content
                                // folder.
                                characterChangeTrail.Position = target.Position - characterChangeTrail.Position;
                                characterChangeTrail.SetTexture(spriteName, CurrentContentFolder);
                            }
                            if (elapsedTime >= 0)
                            {
                                // Progress is computed as (elapsedTime - |X|) / |Y - X|. For
                                // example, with X = 200 and Y = 700 the divisor is 500.
                                characterChangeSource.Position = Vector2.Lerp(source.Position, target.Position, (elapsedTime - Math.Abs(Settings.CharacterChangeLatencyAndDuration.X)) / Math.Abs(Settings.CharacterChangeLatencyAndDuration.Y - Settings.CharacterChangeLatencyAndDuration.X));
                                if (characterChangeTrail != null)
                                {
                                    characterChangeTrail.Position = Vector2.Lerp(characterChangeTrail.Position, target.Position, (elapsedTime - Math.Abs(Settings.CharacterChangeLatencyAndDuration.X)) / Math.Abs(Settings.CharacterChangeLatencyAndDuration.Y - Settings.CharacterChangeLatencyAndDuration.X));
                                }
                            }
                            // When the timer reaches |Y - X| (500 in the example above), the
                            // handler unsubscribes itself and disposes both particles.
                            if (elapsedTime >= Math.Abs(Settings.CharacterChangeLatencyAndDuration.Y - Settings.CharacterChangeLatencyAndDuration.X))
                            {
                                base.DrawEnds -= showEnableChanged;
                                characterChangeSource.Dispose();
                                if (characterChangeTrail != null)
                                {
                                    characterChangeTrail.Dispose();
                                }
                            }
                        };
                        DrawEnds += showEnableChanged;
                    }
                }
            };
            Enable<FurEgg>.Changed += showCharacterChange;
            Enable<Lizard>.Changed += showCharacterChange;
            Enable<Robot>.Changed += showCharacterChange;

            // When an order type is put back, it plays the put-back animation and builds a hidden
            // instance off the map. When the type is null or not an Order, it shows "OrderTaken"
            // (null) or "OrderReplaced".
            Character.OrderChange += (type, particle) =>
            {
                if (type != null && type.IsSubclassOf(typeof(Order)))
                {
                    if (IsControlled)
                    {
                        PlayPutBackAnimation(particle);
                    }
                    // Order types must provide a (Vector2, string) constructor. Otherwise
                    // GetConstructor returns null and the Invoke call throws.
                    var order = (Order)type.GetConstructor(new Type[] { typeof(Vector2), typeof(string) }).Invoke(new object[] { OFFMAPPOSITION, particle.ContentFolder });
                    order.Visible = false;
                }
                else
                {
                    if (IsControlled)
                    {
                        ShowPicked(type == null ? "OrderTaken" : "OrderReplaced", particle);
                    }
                }
            };
            
            Tile.AnimationSet += (string name, Vector2 position) =>
            {
                // The achievement value is "steps x y", with coordinates in invariant culture. It
                // is counted only in controlled, non-replay play and only for non-empty animation
                // names.
                if (IsControlled && !viewingReplay && !string.IsNullOrEmpty(name)) { CountAchievement(name, steps.ToString() + " " + position.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + position.Y.ToString(System.Globalization.CultureInfo.InvariantCulture), false); }
            };

            // The larger field dimension sets the map scale. For example, with FieldSize (64, 32)
            // and BaseSize (1280, 720), scale is 64, Base is 20 by 11.25 and Scale is (64, 64). A
            // zero field size leaves the map layer unchanged.
            float scale = Math.Max(Settings.FieldSize.X, Settings.FieldSize.Y);
            if (scale != 0)
            {
                Sprite.Layers[MAP].ClippingSize = new Vector2(Settings.ClippingSize.X / scale, Settings.ClippingSize.Y / scale);
                Sprite.Layers[MAP].Base.Width = Settings.BaseSize.X / scale;
                Sprite.Layers[MAP].Base.Height = Settings.BaseSize.Y / scale;
                Sprite.Layers[MAP].Base.Scale = new Vector2(scale, scale);
            }

            copyMapLayer(Sprite.Layers[MAP]);

            Sprite.Layers[EDITORGUI].Base.Width = Sprite.Layers[GUI].Base.Width = Settings.BaseSize.X;
            Sprite.Layers[EDITORGUI].Base.Height = Sprite.Layers[GUI].Base.Height = Settings.BaseSize.Y;

            drawFnc = DrawGame;

            Sprite.LayerValue _;
            // Layers -10 to 10 and 1000 to 1020 are touched here.
            for (int i = -10; i <= 10; ++i) { _ = Sprite.Layers[i]; _ = Sprite.Layers[i + 1010]; } // Initializes the layers

            // Layers created by the hook, and the three touched just below, exist before the loop
            // below copies the map settings onto every non-GUI layer.
            OnPostLoadContent();

            _ = Sprite.Layers[DRAGGEDORDER];
            _ = Sprite.Layers[OFFMAP];
            _ = Sprite.Layers[FADE];

            foreach (Sprite.LayerValue item in Sprite.Layers)
            {
                if (item != Sprite.Layers[MAP] && item != Sprite.Layers[GUI] && item != Sprite.Layers[EDITORGUI])
                {
                    copyMapLayer(item);
                }
            }

            // The offset is multiplied by the fit factor, the smaller of the viewport-to-base
            // ratios. For example, a 1920x1080 viewport over a 1280x720 base gives 1.5, moving the
            // off-map layer by (0, -225).
            Sprite.Layers[OFFMAP].Viewport.Move(Math.Min(base.GraphicsDevice.Viewport.Width / Settings.BaseSize.X, base.GraphicsDevice.Viewport.Height / Settings.BaseSize.Y) * new Vector2(0, -150));
            Sprite.Layers[OFFMAP].Viewport.Scale = 1 / Settings.DraggableDistancesAndScaleAndMaxWidth.Z * Vector2.One;

            // The map and dragged-order layers move by the same scaled centre offset, so dragged
            // orders stay aligned with the map.
            Sprite.Layers[MAP].Viewport.Move(Math.Min(base.GraphicsDevice.Viewport.Width / Settings.BaseSize.X, base.GraphicsDevice.Viewport.Height / Settings.BaseSize.Y) * -Settings.MapCenterOffset);
            Sprite.Layers[DRAGGEDORDER].Viewport.Move(Math.Min(base.GraphicsDevice.Viewport.Width / Settings.BaseSize.X, base.GraphicsDevice.Viewport.Height / Settings.BaseSize.Y) * -Settings.MapCenterOffset);

            new ViewReplayPlaceOrders();
            // NewLevel clears level to "", so the first level name is saved beforehand and
            // restored afterwards.
            string defaultLvl = level;
            NewLevel();
            level = defaultLvl;
            // Outside the editor, a full-screen black sprite covers the game with GameMode set to
            // Unknown until it is tapped.
            if (levels.Count > 0 && !editorLaunched)
            {
                Sprite black = new Sprite(base.ContentLoad<TextureSections>("Black"));
                black.Layer = FADE; 
                CoverScreen(black);

                GameMode = GameModes.Unknown;

                Action<GameTime> unhide = null;
                // Every frame until the cover is dismissed, the drag state is pointed at the black
                // sprite. A touch inside it starts a fade, after which GameMode becomes Default
                // and the level loads unless DeferLaunch is 1.
                unhide = (gameTime) =>
                {
                    Input.Touch.Dragged = null;
                    Input.Touch.DraggedItem = black;
                    if (black.PointInside(Input.Touch.Position))
                    {
                        Input.Touch.Dragged = null;
                        Input.Touch.DraggedItem = null;

                        Fade(() =>
                        {
                            GameMode = GameModes.Default;
                            if (DeferLaunch != 1)
                            {
                                LoadLevel();
                            }
                            Input.Touch.Dragged = null;
                        });
                        black.Texture = ContentLoad<TextureSections>("Black");

                        // The handler unsubscribes itself, so the cover responds to only one tap.
                        DrawEnds -= unhide;
                    }
                };
                DrawEnds += unhide;
                BlackCover blackCover = new BlackCover { black = black, game = this };
                blackCover.Unhide = blackCover.Update;
                DrawEnds += blackCover.Unhide;
            }
            else if (DeferLaunch != 1)
            {
                LoadLevel();
            }
            // Preloading is cleared only outside the editor. In the editor it keeps the empty
            // value set earlier.
            if (!editorLaunched)
            {
                Preloading = null;
            }

            Interstitials.CacheMoreApps();
        }
        /// <summary>
        /// Hook for derived games, called after the default layers exist and before the map
        /// settings are copied to all layers.
        /// </summary>
        protected virtual void OnPostLoadContent() { }

        /// <summary>
        /// Sets the sprite's scale so that it spans the whole viewport. The screen corners (0, 0)
        /// and (width, height) are transformed into layer coordinates. Their difference is
        /// multiplied by the layer's diagonal isometric factors and divided by the sprite size.
        /// Only the scale is set here; the sprite's position is left unchanged.
        /// </summary>
        private void CoverScreen(Sprite black)
        {
                Vector2 blackSize = 0.5f * new Vector2(Sprite.Layers[black.Layer].Base.Width, Sprite.Layers[black.Layer].Base.Height);
                Vector2 blackTopLeftInIsometric = Vector2.Transform(Vector2.Zero, Sprite.Layers[black.Layer].FromViewport);
                blackTopLeftInIsometric -= blackSize;
                Vector2 blackBottomRightInIsometric = Vector2.Transform(new Vector2(base.GraphicsDevice.Viewport.Width, base.GraphicsDevice.Viewport.Height), Sprite.Layers[black.Layer].FromViewport);
                blackBottomRightInIsometric -= blackSize;
                black.Scale = new Vector2(Sprite.Layers[black.Layer].Viewport.IsometricTranslation.X.X, Sprite.Layers[black.Layer].Viewport.IsometricTranslation.Y.Y) * (blackBottomRightInIsometric - blackTopLeftInIsometric) / new Vector2(black.Width, black.Height);
        }

        private void MainMenu(Button which)
        {
            // A null button, or a visible one, triggers navigation. A hidden button is only made
            // visible.
            if (which == null || which.Visible)
            {
                // The Exit button is recognized by its translated label, not by a reference.
                if (which != null && which.Text == Localization.Translate(ButtonFunctions.Exit.ToString()).Replace("_", " "))
                {
                    Fade(Exit);
                    return;
                }
                bool groupedLevelWon = false;
                // A GroupedLevelWon handler that returns true takes over navigation, and no level
                // change happens here.
                if (GroupedLevelWon != null)
                {
                    groupedLevelWon = GroupedLevelWon(Result);
                }

                if (!groupedLevelWon)
                {
                    int index = postIntro;
                    // postAutoloadOnce holds "levelName group spot". It is cleared before parsing,
                    // so it is used only once. A bad group or spot leaves the selection unchanged,
                    // while the level lookup still runs.
                    if (!string.IsNullOrEmpty(postAutoloadOnce))
                    {
                        string[] parts = postAutoloadOnce.Split();
                        postAutoloadOnce = "";
                        try
                        {
                            GroupsDescription.SelectedGroupAndSpot = new GroupsDescription.GroupAndSpot(int.Parse(parts[1]), int.Parse(parts[2]));
                        }
                        catch (Exception) { }

                        for (int i = 0; i < levels.Count; ++i)
                        {
                            // The name matches either the listed form or the parent-folder form
                            // with "..\" prepended.
                            if (parts[0] == levels[i] || "..\\" + parts[0] == levels[i])
                            {
                                index = i;
                                break;
                            }
                        }
                    }

                    // The target is reached through a relative move from the current level's
                    // index. A postIntro of -1 is clamped to level 0. If the current level is not
                    // in the list, nothing is loaded.
                    for (int i = 0; i < levels.Count; ++i)
                    {
                        if (levels[i] == level)
                        {
                            ChangeLevel(Math.Max(0, index) - i);
                            return;
                        }
                    }
                }
            }
            else
            {
                which.Visible = true;
            }
        }
        private void Start(Button which)
        {
            // The previous state is kept so that its name can be replaced by the new state's name
            // in the button's asset names.
            GameStates prevState = GameState;
            if (GameState == GameStates.Resume)
            {
                Simulating = false;
                GameState = GameStates.Pause;
                SetAnimationSpeed(0);

                AudibleSortedSpriteBatch.Sounds.Pause = true;
            }
            else
            {
                // Starting from an uncontrolled state takes control and resets the simulation step
                // first.
                if (!IsControlled)
                {
                    IsControlled = true;
                    ResetSimulationStep();
                }
                Simulating = true;
                GameState = GameStates.Resume;
                SetAnimationSpeed(SimulationStepsPerSecond);

                AudibleSortedSpriteBatch.Sounds.Pause = false;
            }
            if (start != null)
            {
                // Each asset name has the old state's name replaced by the new one. For example,
                // "Button_Start" becomes "Button_Resume". If the renamed asset loads as null, the
                // ?? keeps the current one.
                start.Texture = base.ContentLoad<TextureSections>((start.Texture != null ? start.Texture.Name : "").Replace(prevState.ToString(), GameState.ToString())) ?? start.Texture;
                start.TextureDisabled = base.ContentLoad<TextureSections>((start.TextureDisabled != null ? start.TextureDisabled.Name : "").Replace(prevState.ToString(), GameState.ToString())) ?? start.TextureDisabled;
                start.TextureOver = base.ContentLoad<TextureSections>((start.TextureOver != null ? start.TextureOver.Name : "").Replace(prevState.ToString(), GameState.ToString())) ?? start.TextureOver;
                start.TexturePush = base.ContentLoad<TextureSections>((start.TexturePush != null ? start.TexturePush.Name : "").Replace(prevState.ToString(), GameState.ToString())) ?? start.TexturePush;
                start.SoundEffectAction = base.ContentLoad<SoundEffect>((start.SoundEffectAction != null ? start.SoundEffectAction.Name : "").Replace(prevState.ToString(), GameState.ToString())) ?? start.SoundEffectAction;
                start.SoundEffectOver = base.ContentLoad<SoundEffect>((start.SoundEffectOver != null ? start.SoundEffectOver.Name : "").Replace(prevState.ToString(), GameState.ToString())) ?? start.SoundEffectOver;
                start.SoundEffectPush = base.ContentLoad<SoundEffect>((start.SoundEffectPush != null ? start.SoundEffectPush.Name : "").Replace(prevState.ToString(), GameState.ToString())) ?? start.SoundEffectPush;
                start.SoundEffectUnover = base.ContentLoad<SoundEffect>((start.SoundEffectUnover != null ? start.SoundEffectUnover.Name : "").Replace(prevState.ToString(), GameState.ToString())) ?? start.SoundEffectUnover;
                start.SoundEffectUnpush = base.ContentLoad<SoundEffect>((start.SoundEffectUnpush != null ? start.SoundEffectUnpush.Name : "").Replace(prevState.ToString(), GameState.ToString())) ?? start.SoundEffectUnpush;

                // The text is retranslated only when the button already shows text, so icon-only
                // buttons stay blank.
                if (!string.IsNullOrEmpty(start.Text))
                {
                    start.Text = Localization.Translate(GameState.ToString()).Replace("_", " ");
                }
            }
        }

        /// <summary>
        /// Resets everything between levels: markers, order floors, order history, particles, tiles
        /// and decorative tiles are disposed, and the fields read by the step handlers are reset.
        /// </summary>
        protected void NewLevel()
        {
            viewingReplay = LoadMode == LoadModes.ViewReplay;

            if (valid != null)
            {
                valid.Dispose();
                valid = null;
            }
            if (invalid != null)
            {
                invalid.Dispose();
                invalid = null;
            }

            if (canChangeOrder != null)
            {
                canChangeOrder.Dispose();
                canChangeOrder = null;
            }
            if (canChangeOrderMap != null)
            {
                canChangeOrderMap.Dispose();
                canChangeOrderMap = null;
            }
            // Items are removed from the front one at a time after being disposed, until the list
            // is empty.
            while (orderFloors.Count > 0)
            {
                orderFloors[0].Dispose();
                orderFloors.RemoveAt(0);
            }

            OrderHistory.Clear(0);

            Particle.DisposeAll();

            float scale = Math.Max(Settings.FieldSize.X, Settings.FieldSize.Y);
            // Non-GUI layers get isometric axes proportional to the field size. For example,
            // FieldSize (64, 32) gives X = (1, 0) and Y = (0, 0.5).
            if (scale != 0)
            {
                foreach (Sprite.LayerValue item in Sprite.Layers)
                {
                    if (item != Sprite.Layers[GUI] && item != Sprite.Layers[EDITORGUI])
                    {
                        item.Viewport.IsometricTranslation.X = new Vector2(Settings.FieldSize.X / scale, 0);
                        item.Viewport.IsometricTranslation.Y = new Vector2(0, Settings.FieldSize.Y / scale);
                    }
                }
            }

            // Off-map positions survive reloads in every load mode except Default.
            if (LoadMode == LoadModes.Default)
            {
                offmapPositions.Clear();
            }

            while (draggableCounterDisplays.Count > 0)
            {
                draggableCounterDisplays[0].Dispose();
                draggableCounterDisplays.RemoveAt(0);
            }

            Result = Results.None;
            GameState = GameStates.Start;
            SimulationStepsPerSecond = 1;
            Simulating = false;
            IsControlled = true;
            ResetSimulationTime();

            GameMode = GameModes.Default;
            WinningCondition = WinningConditions.NoMoney;
            timeLimit = float.NaN;
            steps = 0;
            stepsLimit = 0;
            defaultSpeed = 1;

            // Dispose must remove the item from Tile.Tiles or DecorativeTile.DecorativeTiles, or
            // this loop never ends.
            while (Tile.Tiles.Count > 0) { Tile.Tiles[0].Dispose(); }
            while (DecorativeTile.DecorativeTiles.Count > 0) { DecorativeTile.DecorativeTiles[0].Dispose(); }

            tileContentFolder = Settings.DefaultTileSet;
            specificTileSets = null;

            // The level name is emptied here, so callers that keep the name save and restore it
            // around this call.
            level = "";

            AudibleSortedSpriteBatch.Sounds.Pause = false;

            // OnNewLevel runs only on a fresh load: not while restarting, not with postIntro -1,
            // and only when PixelScale is at most 1.
            if (!restarting && postIntro != -1 && Settings.PixelScale <= 1 && OnNewLevel != null)
            {
                OnNewLevel();
            }
        }
        protected void ChangeLevel(int move)
        {
            timeout = double.NaN;
            // An empty level list forces a reload of the cached content instead of indexing into
            // the list.
            if (levels.Count == 0) { move = 0; }

            if (String.IsNullOrEmpty(LoadAdditiveTo))
            {
                ClearDraggedOrder(true);
            }
            if (move != 0)
            {
                // If the current level is not in the list, index stays 0 and the first level is
                // loaded. Any negative result wraps to the last level and any result past the end
                // wraps to the first. With 5 levels, -1 becomes 4, 5 becomes 0 and -7 becomes 4.
                int index = 0;
                for (int i = 0; i < levels.Count; ++i)
                {
                    if (level == levels[i])
                    {
                        index = i + move;
                        break;
                    }
                }
                if (index < 0)
                {
                    index = levels.Count - 1;
                }
                if (index > levels.Count - 1)
                {
                    index = 0;
                }
                level = levels[index];
                LoadLevel();
            }
            else
            {
                // A move of 0 reloads from the cached level and decoration text instead of from
                // disk. The level name is kept across the reload.
                string level = this.level;
                LoadLevel(new StringReader(levelContent), new StringReader(levelDecorationContent));
                this.level = level;
            }
            // After a level change, only non-interactive games keep simulating.
            if (GameMode != GameModes.NonInteractive)
            {
                Simulating = false;
            }
        }
        protected void LoadLevel()
        {
            if (!String.IsNullOrEmpty(level))
            {
                byte[] lvlData = null;
                byte[] dcrData = null;
                Preloading = "";
                // The .lvl bytes and the sibling decoration file are both loaded. The decoration
                // path swaps the extension, so "Levels\01.lvl" becomes "Levels\01.dcr". A missing
                // .dcr gives a null reader.
                TextReader lvlFile = (lvlData = ContentLoad<byte[]>(level)) != null ? new StreamReader(new MemoryStream(lvlData)) : null;
                TextReader dcrFile = (dcrData = ContentLoad<byte[]>(level.Substring(0, level.Length - Path.GetExtension(level).Length) + ".dcr")) != null ? new StreamReader(new MemoryStream(dcrData)) : null;
                if (!editorLaunched)
                {
                    Preloading = null;
                }
                if (lvlFile != null)
                {
                    // The achievement key drops "..\" and ".lvl", so "..\Levels\01.lvl" becomes
                    // "Levels\01".
                    string levelTmp = level;
                    if (levelTmp.StartsWith("..\\"))
                    {
                        levelTmp = levelTmp.Substring("..\\".Length);
                    }
                    if (levelTmp.EndsWith(".lvl"))
                    {
                        levelTmp = levelTmp.Substring(0, levelTmp.Length - ".lvl".Length);
                    }
                    CountAchievement(levelTmp, LoadAdditiveTo, false);
                    levelTmp = level;
                    // The name is restored after loading, so level keeps the path used to find the
                    // file.
                    LoadLevel(lvlFile, dcrFile);
                    level = levelTmp;
                }
                else
                {
                    // If the level file cannot be loaded, the cached content of the current level
                    // is reloaded instead.
                    ChangeLevel(0);
                }
            }
        }
    }
}
