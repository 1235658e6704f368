/*
 * Loads a level from a level reader and a decoration reader, or adds a GUI or help level on top of
 * the current one when LoadAdditiveTo is set. The decoration lines come first and create
 * decorative tiles and the per-cell tile-set map. Tile lines are then turned into Tile objects by
 * reflection up to the GameMode line, and the remaining lines give the rule settings. A full load
 * then snapshots the content, scales and centres the map layers, picks the active character, reads
 * any stored replay and loads the help and GUI levels by calling ChangeLevel with LoadAdditiveTo
 * set. All of this runs inside one delegate, either at once or through Fade.
 */
namespace Game
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using System.IO;
    using System.Globalization;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    public partial class GameApp : Game
    {
        /// <summary>
        /// Both readers are closed by the delegate, not by the caller; file may be null only on an
        /// additive load, because full loads read it without a null check.
        /// </summary>
        protected void LoadLevel(TextReader file, TextReader decorationFile)
        {
            // The old autoload-once value is kept because the fade decision below depends on it;
            // both autoload fields are cleared so they do not carry into this load.
            string prevAutoloadOnce = autoloadOnce;
            postAutoloadOnce = "";
            autoloadOnce = "";

            // All loading work sits in this delegate so it can run either directly or after a
            // fade. It reads fields such as LoadAdditiveTo, level and LoadMode when it runs, not
            // when it is created.
            Action final = delegate()
            {
                Preloading = "";

                if (string.IsNullOrEmpty(LoadAdditiveTo))
                {
                    // Timing counters are reset only on a full load, so an additive load adds its
                    // time to the parent load's totals.
                    LoadingTicks =
                    BuildingTicks = 0;
                }

                // Start tick for the timing message built at the end of the delegate.
                long total = ElapsedTicks;
                // level is captured here because NewLevel and nested ChangeLevel calls run later,
                // and level is restored from this copy after each of them.
                string thisLevel = level;

                if (string.IsNullOrEmpty(LoadAdditiveTo))
                {
                    #region Save solution replay

                    // A pending replay is saved only if it beats the stored solution: with
                    // solveSteps 12, a run of 9 steps is written and a run of 12 is not. When
                    // solveSteps is -1, max stays int.MaxValue, so any steps value other than -1
                    // is written.
                    if (!string.IsNullOrEmpty(saveReplayForLevel))
                    {
                        int max = int.MaxValue;
                        if (solveSteps != -1) max = solveSteps;
                        if (steps != -1 && steps < max)
                        {
                            using (Stream stream = OpenLevelStorageStream(saveReplayForLevel, FileMode.Create))
                                if (stream != null)
                                    OrderHistory.Save(stream, steps);
                        }
                        // Cleared whether or not the replay was written, so the same replay is
                        // never offered again on a later load.
                        saveReplayForLevel = null;
                    }

                    #endregion

                    #region Setup new level

                    NewLevel();

                    // Restores the name captured before NewLevel ran, whatever NewLevel does to
                    // it.
                    level = thisLevel;
                    if (PreloadContent)
                        new Preload();

                    #endregion
                }

                #region Load decoration specific stuff

                string line = null;
                // Count of decorative tiles before this decoration file is read; LoadGUI gets it
                // so the tiles added from this file can be told apart from existing ones.
                int tileCount = DecorativeTile.DecorativeTiles.Count;

                if (decorationFile != null)
                    while ((line = decorationFile.ReadLine()) != null)
                        if (!string.IsNullOrEmpty(line))
                        {
                            // Split() without arguments splits on any whitespace, so runs of
                            // spaces give empty tokens and shift the indexes used below.
                            string[] split = line.Split();

                            // After a SpecificTileSets line on a full load, every later line is
                            // read as "x y tilesets". The key is the cell and the value is the
                            // rest of the line, e.g. "3 4 Grass@Walls" maps (3,4) to
                            // "Grass@Walls". A repeated cell makes Dictionary.Add throw, and that
                            // exception is not caught here.
                            if (specificTileSets != null && string.IsNullOrEmpty(LoadAdditiveTo))
                                specificTileSets.Add(new Vector2(
                                    float.Parse(split[0], CultureInfo.InvariantCulture),
                                    float.Parse(split[1], CultureInfo.InvariantCulture)
                                    ), line.Substring((split[0] + " " + split[1] + " ").Length));

                            else if (split[0] == "TileContentFolder") // Set permanent added decorative tile images
                                tileContentFolder = line.Substring("TileContentFolder".Length).TrimStart();

                            else if (split[0] == "SpecificTileSets") // Flag for the next to load
                                specificTileSets = new Dictionary<Vector2, string>();

                            else // Load other decorative tiles
                            {
                                // Decorative tile lines are "file x y rotation layer".
                                string
                                    filename = split[0];
                                // A leading "@" makes the file name relative to the level's
                                // folder: "@Rock" in level "Levels\L1" becomes "Levels\Rock".
                                if (filename.StartsWith("@"))
                                    filename = PathGetDirectoryName(level) + '\\' + filename.Substring(1);
                                // Any bad or short line, such as a missing token, a number that
                                // will not parse or a failing constructor, is dropped silently,
                                // and loading goes on with the next line.
                                try
                                {
                                    new DecorativeTile(filename)
                                    {
                                        Position = new Vector2(
                                            float.Parse(split[1], CultureInfo.InvariantCulture),
                                            float.Parse(split[2], CultureInfo.InvariantCulture)
                                            ),
                                        Rotation =
                                            float.Parse(split[3], CultureInfo.InvariantCulture),
                                        Layer =
                                            int.Parse(split[4])
                                    };
                                }
                                catch (Exception)
                                { }
                            }
                        }

                #endregion
                // Ensures the tile-set lookups below always have a dictionary, even when the
                // decoration file had no SpecificTileSets line.
                if (specificTileSets == null) specificTileSets = new Dictionary<Vector2, string>();

                if (string.IsNullOrEmpty(LoadAdditiveTo))
                {
                    #region Load level specific stuff

                    // The first pass reads tile lines only and stops at the GameMode line; the
                    // second pass below continues from there on the same reader.
                    while ((line = file.ReadLine()) != null)
                    {
                        // Leading spaces are allowed here but not in the second pass, which splits
                        // the raw line.
                        string[] split = line.TrimStart().Split();
                        if (split[0] != "GameMode")
                        {
                            // The first token names a type in this namespace. Type.GetType without
                            // an assembly name only searches the calling assembly and mscorlib,
                            // and unknown names, including an empty token from a blank line, give
                            // null and the line is skipped.
                            Type tileType = Type.GetType(GetType().Namespace + '.' + split[0]);
                            if (tileType != null && tileType.IsSubclassOf(typeof(Tile)))
                            {
                                // Only Tile subclasses that have a (Vector2, string) constructor
                                // can be created from a level line; other types are ignored.
                                ConstructorInfo tileConstructor = tileType.GetConstructor(new Type[]
                                {
                                    typeof(Vector2), typeof(string)
                                });

                                if (tileConstructor != null)
                                {
                                    string tileTileSets = null;
                                    if (specificTileSets.TryGetValue(new Vector2(
                                            float.Parse(split[1], CultureInfo.InvariantCulture),
                                            float.Parse(split[2], CultureInfo.InvariantCulture)
                                        ), out tileTileSets))
                                    {
                                        // A tile-set value holds a floor set and an object set
                                        // split by '@'. For "Grass@Walls", a Floor gets "Grass"
                                        // and any other tile gets "Walls". For a plain "Grass",
                                        // non-floor tiles get "" and then fall back to
                                        // tileContentFolder.
                                        string[] ts = tileTileSets.Split('@');
                                        if (ts.Length == 1)
                                            ts = new[] { ts[0], "" };
                                        tileTileSets = ts[tileType == typeof(Floor) ? 0 : 1];
                                    }
                                    if (string.IsNullOrEmpty(tileTileSets))
                                        tileTileSets = tileContentFolder;

                                    Tile tile = (Tile)tileConstructor.Invoke(new object[]
                                    {
                                        new Vector2(
                                            float.Parse(split[1], CultureInfo.InvariantCulture),
                                            float.Parse(split[2], CultureInfo.InvariantCulture)
                                            ),
                                        tileTileSets
                                    });

                                    // The optional fourth token is the group number, used only by
                                    // GroupedItem tiles; uint.Parse throws on a negative or
                                    // non-numeric value.
                                    if ((tile is GroupedItem) && (split.Length > 3))
                                        ((GroupedItem)tile).Group = uint.Parse(split[3]);
                                }
                            }
                        }
                        else
                        {
                            // Enum.Parse with ignoreCase false needs the exact member name and
                            // throws on anything else.
                            GameMode =
                                (GameModes)Enum.Parse(typeof(GameModes), split[1], false);
                            break;
                        }
                    }

                    #endregion
                }

                // LoadGUI runs for both full and additive loads, after the tiles of this level
                // exist.
                LoadGUI(tileCount, thisLevel);

                if (string.IsNullOrEmpty(LoadAdditiveTo))
                {
                    #region Start non-interactive games

                    // Non-interactive levels start on their own, but only when the game view is
                    // the active draw function, not the editor.
                    if (GameMode == GameModes.NonInteractive &&
                        drawFnc == DrawGame)
                        Start(null);

                    #endregion

                    #region Load other level specific stuff

                    while ((line = file.ReadLine()) != null)
                    {
                        string[] split = line.Split();

                        // Each line is checked against every key, and unknown keys are ignored.
                        // WinningCondition is parsed strictly like GameMode.
                        if (split[0] == "WinningCondition")
                            WinningCondition =
                                (WinningConditions)Enum.Parse(typeof(WinningConditions), split[1], false);

                        // A missing or zero time limit is stored as NaN, so "TimeLimit 0" means no
                        // time limit.
                        if (split[0] == "TimeLimit")
                            if (!float.TryParse(split[1], NumberStyles.Any, CultureInfo.InvariantCulture, out timeLimit) || timeLimit == 0)
                                timeLimit = float.NaN;

                        // int.TryParse here uses the current culture, unlike the invariant parsing
                        // of the float settings; a bad value gives a limit of 0.
                        if (split[0] == "StepsLimit")
                            if (!int.TryParse(split[1], out stepsLimit))
                                stepsLimit = 0;

                        if (split[0] == "DefaultSpeed")
                        {
                            // A speed that will not parse falls back to 1 and is also applied to
                            // the simulation rate.
                            if (!float.TryParse(split[1], NumberStyles.Any, CultureInfo.InvariantCulture, out defaultSpeed))
                                defaultSpeed = 1;
                            SimulationStepsPerSecond = defaultSpeed;
                        }
                    }

                    #endregion

                    #region Store content, create sprites, compute window sizes and fixes, start game logic

                    // The loaded level is written back through SaveLevel, so levelContent and
                    // levelDecorationContent hold this level's text as loaded.
                    StringWriter tmpContent = new StringWriter();
                    StringWriter tmpDecor = new StringWriter();
                    SaveLevel(tmpContent, tmpDecor);
                    levelContent = tmpContent.ToString();
                    levelDecorationContent = tmpDecor.ToString();

                    CenterTiles();

                    if (drawFnc == DrawGame)
                    {
                        // Items are gathered first so no Floor is constructed while Tile.Tiles is
                        // being enumerated. Each item on the map gets a Floor at its cell using
                        // the floor part (before '@') of its cell's tile set.
                        List<Tile> tmpFloors = new List<Tile>();

                        foreach (Tile obj in Tile.Tiles)
                            if ((obj is Item) && IsOnMap(obj.CurrentPosition, obj.Layer))
                                tmpFloors.Add(obj);

                        foreach (Tile obj in tmpFloors)
                        {
                            string tts = null;
                            if (specificTileSets.TryGetValue(obj.CurrentPosition, out tts))
                                tts = tts.Split('@')[0]; // Floors have a dedicated sprite

                            if (string.IsNullOrEmpty(tts))
                                tts = tileContentFolder;
                            new Floor(obj.CurrentPosition, tts);
                        }
                    }

                    // The factor is the screen-to-base scale, e.g. a 1280x720 viewport with a
                    // 1024x768 base gives min(1.25, 0.9375) = 0.9375. Moving by the old moved
                    // value undoes the -moved shift applied further down by the previous load.
                    Sprite.Layers[MAP].Viewport.Move(Math.Min(GraphicsDevice.Viewport.Width / Settings.BaseSize.X, GraphicsDevice.Viewport.Height / Settings.BaseSize.Y) * moved);
                    Sprite.Layers[DRAGGEDORDER].Viewport.Move(Math.Min(GraphicsDevice.Viewport.Width / Settings.BaseSize.X, GraphicsDevice.Viewport.Height / Settings.BaseSize.Y) * moved);

                    float myScale = 1;
                    if (drawFnc == DrawGame)
                    {
                        // The scale fits the map's field span plus borders into the base size
                        // minus the centre offset on both sides. For example, base width 1024,
                        // offset 0, field 64, 10 columns and border 32 give 1024 / (640 + 64) ≈
                        // 1.45, and the smaller of the X and Y results is used.
                        myScale = Math.Min((Settings.BaseSize.X - 2 * Math.Abs(Settings.MapCenterOffset.X)) / (Settings.FieldSize.X * (max.X - min.X + 1) + 2 * Settings.MapBorderWidth.X),
                                          (Settings.BaseSize.Y - 2 * Math.Abs(Settings.MapCenterOffset.Y)) / (Settings.FieldSize.Y * (max.Y - min.Y + 1) + 2 * Settings.MapBorderWidth.Y));
                        // A zero or infinite fit, such as from a degenerate bounding box, falls
                        // back to scale 1.
                        if (myScale == 0 || float.IsInfinity(myScale))
                            myScale = 1;
                        else
                        {
                            // Snaps down to the largest allowed scaling not above the fit: with
                            // allowed {0.5, 1, 1.5, 2}, a fit of 1.45 becomes 1. If every allowed
                            // value is larger than the fit, the raw fit is kept.
                            float bestScale = 0;
                            foreach (float allowedScaling in Settings.AllowedScalings)
                                if (myScale >= allowedScaling && bestScale < allowedScaling)
                                    bestScale = allowedScaling;
                            if (bestScale != 0)
                                myScale = bestScale;
                        }
                    }
                    moved = Vector2.Zero;
                    // The half-field shift is skipped while min or max still holds infinite
                    // values.
                    if (drawFnc == DrawGame && !float.IsInfinity(min.X) && !float.IsInfinity(min.Y) && !float.IsNegativeInfinity(max.X) && !float.IsNegativeInfinity(max.Y))
                    {
                        // An odd difference means an even number of fields, e.g. min 0 and max 3
                        // give 4 columns, so the centre lies on a field border and is shifted by
                        // half a field.
                        if ((max.X - min.X) % 2 != 0)
                            moved.X += 0.5F * Settings.FieldSize.X;
                        if ((max.Y - min.Y) % 2 != 0)
                            moved.Y += 0.5F * Settings.FieldSize.Y;
                    }
                    // The shift is scaled while myScale is still the zoom factor; the inverted
                    // value is then used as the viewport scale, so a zoom of 2 gives a viewport
                    // scale of 0.5.
                    moved *= myScale;
                    myScale = 1 / myScale;
                    // GUI, EDITORGUI and OFFMAP layers keep their scale, so only map and
                    // map-related layers zoom.
                    foreach (Sprite.LayerValue lv in Sprite.Layers)
                        if ((lv.Index != GUI) && (lv.Index != EDITORGUI) && (lv.Index != OFFMAP))
                        {
                            // The map layer is moved by the centre offset before scaling and moved
                            // back afterwards, so the scaling applies about the offset centre.
                            if (lv.Index == MAP)
                                lv.Viewport.Move(Math.Min(GraphicsDevice.Viewport.Width / Settings.BaseSize.X, GraphicsDevice.Viewport.Height / Settings.BaseSize.Y) * Settings.MapCenterOffset);

                            lv.Viewport.Scale = myScale * Vector2.One;

                            if (lv.Index == MAP)
                                lv.Viewport.Move(Math.Min(GraphicsDevice.Viewport.Width / Settings.BaseSize.X, GraphicsDevice.Viewport.Height / Settings.BaseSize.Y) * -Settings.MapCenterOffset);
                        }
                    // Applies the new centring shift to the map and dragged-order layers; the next
                    // load undoes it at the top of this block.
                    Sprite.Layers[MAP].Viewport.Move(Math.Min(GraphicsDevice.Viewport.Width / Settings.BaseSize.X, GraphicsDevice.Viewport.Height / Settings.BaseSize.Y) * -moved);
                    Sprite.Layers[DRAGGEDORDER].Viewport.Move(Math.Min(GraphicsDevice.Viewport.Width / Settings.BaseSize.X, GraphicsDevice.Viewport.Height / Settings.BaseSize.Y) * -moved);

                    bool isRobot = false, isFurEgg = false, isLizard = false;
                    // Every character plays its arrival animation facing its direction; the Robot
                    // call also passes 1f.
                    foreach (Tile obj in Tile.Tiles)
                    {
                        if (obj is Robot)
                        {
                            isRobot = true;
                            if (drawFnc == DrawGame)
                                obj.SetAnimation(((Character)obj).AnimationBaseName + "_Arrive_" + Item.DirectionName(((Character)obj).Direction), 1f);
                        }
                        if (obj is FurEgg)
                        {
                            isFurEgg = true;
                            if (drawFnc == DrawGame)
                                obj.SetAnimation(((Character)obj).AnimationBaseName + "_Arrive_" + Item.DirectionName(((Character)obj).Direction));
                        }
                        if (obj is Lizard)
                        {
                            isLizard = true;
                            if (drawFnc == DrawGame)
                                obj.SetAnimation(((Character)obj).AnimationBaseName + "_Arrive_" + Item.DirectionName(((Character)obj).Direction));
                        }
                    }
                    // Only one character type becomes active, with Robot taking precedence over
                    // FurEgg and FurEgg over Lizard.
                    if (isRobot)
                        Character.Active = typeof(Robot);
                    else if (isFurEgg)
                        Character.Active = typeof(FurEgg);
                    else if (isLizard)
                        Character.Active = typeof(Lizard);

                    // IsSubclassOf is strict, so only tiles whose type derives from the active
                    // type, not tiles of that exact type, get UpdateOrder -2.
                    if (Character.Active != null)
                        foreach (Tile obj in Tile.Tiles)
                            if (obj.GetType().IsSubclassOf(Character.Active))
                                obj.UpdateOrder = -2;

                    SetAnimationSpeed(defaultSpeed);

                    #endregion
                    #region Get solution level solve steps, if available

                    // solveSteps is -1 unless a stored replay for this level loads; the
                    // replay-save block at the top of the next load compares against it.
                    solveSteps = -1;
                    try
                    {
                        // The stored replay is read only for its step count, and the history is
                        // cleared right after. Any failure to open or read it is swallowed and
                        // leaves solveSteps at -1.
                        if (!editorLaunched && GameMode != GameModes.NonInteractive && !string.IsNullOrEmpty(thisLevel))
                            using (Stream stream = OpenLevelStorageStream(thisLevel, FileMode.Open))
                            {
                                solveSteps = OrderHistory.Load(stream);
                                OrderHistory.Clear(0);
                            }
                    }
                    catch (Exception)
                    { }

                    #endregion
                    #region Record initial state, preload content if flagged

                    // Records the starting state under index -1 for interactive levels.
                    if (GameMode != GameModes.NonInteractive)
                        StateBuffer.Instance.Record(-1, tileContentFolder);

                    if (PreloadContent)
                        new Preload();

                    #endregion
                    #region Set flattened background image

                    // Outside the editor, a flattened background is kept to a single frame.
                    if (GameMode != GameModes.NonInteractive && Settings.FlattenBackground && !editorLaunched)
                        StaticBackground.FrameCount = 1;

                    #endregion
                }

                #region Close read streams

                // Setting the parameters to null only affects this delegate's captured variables;
                // the callers' readers are closed through Close.
                if (decorationFile != null)
                {
                    decorationFile.Close();
                    decorationFile = null;
                }
                if (file != null)
                {
                    file.Close();
                    file = null;
                }

                #endregion

                #region Execute replay and/or loading additive level (if not level select itself)

                // LoadMode is copied because the nested ChangeLevel calls below can run further
                // loads before the replay block reads it.
                LoadModes thisMode = LoadMode;
                if (GameMode != GameModes.NonInteractive && string.IsNullOrEmpty(LoadAdditiveTo) && !editorLaunched)
                {
                    #region Load any additive level

                    List<string> thisGUILevels = new List<string>();

                    // The help level sits in a Help subfolder next to the level, with a leading
                    // "..\" removed first: "..\Levels\L1" becomes "Levels\Help\L1". Replay viewing
                    // gets no help level.
                    string helpLevel = level;
                    if (LoadMode != LoadModes.ViewReplay)
                    {
                        if (helpLevel.StartsWith("..\\"))
                            helpLevel = helpLevel.Substring("..\\".Length);
                        if (!string.IsNullOrEmpty(helpLevel))
                        {
                            helpLevel = PathGetDirectoryName(helpLevel) + "\\Help\\" + PathGetFileName(helpLevel);
                            thisGUILevels.Add(helpLevel);
                        }
                    }

                    string guiLevel = null;
                    // The GUI overlay level name comes from the settings assignments, with a
                    // separate entry used while viewing a replay.
                    if (Settings.Assignments.TryGetValue(LoadMode != LoadModes.ViewReplay ? "LevelGUI" : "ViewReplayGUI", out guiLevel))
                        thisGUILevels.Add(guiLevel);

                    List<Control> controlList = new List<Control>();

                    foreach (string guiLevelName in thisGUILevels)
                    {
                        string guiLevelFile = guiLevelName;
                        // Names without the ".lvl" extension get it added before being matched
                        // against the level list, either directly or with a "..\" prefix.
                        if (!guiLevelFile.EndsWith(".lvl"))
                            guiLevelFile = guiLevelFile + ".lvl";

                        int thisLevelIndex = -1, guiLevelIndex = -1;
                        // An overlay is loaded only when both the current level and the overlay
                        // appear in the levels list; ChangeLevel is then given the index distance
                        // between them.
                        for (int i = 0; i < levels.Count; i++)
                        {
                            if (level == levels[i])
                                thisLevelIndex = i;
                            if (guiLevelFile == levels[i] || "..\\" + guiLevelFile == levels[i])
                                guiLevelIndex = i;
                            if (thisLevelIndex != -1 && guiLevelIndex != -1)
                            {
                                // With LoadAdditiveTo set, any LoadLevel run during this call
                                // skips the full-load blocks above and only adds decoration, GUI
                                // and its own timing.
                                LoadAdditiveTo = level;
                                Action<Button> prevEscapePressed = EscapePressed;
                                // Counts taken before the overlay loads mark where its new
                                // decorative tiles and controls start in their lists.
                                int tileCnt = DecorativeTile.DecorativeTiles.Count;
                                int controlCount = controls.Count;

                                ChangeLevel(guiLevelIndex - thisLevelIndex);

                                // Overlay decoration is registered so that flattening the
                                // background still keeps it.
                                if (Settings.FlattenBackground)
                                    for (int t = tileCnt; t < DecorativeTile.DecorativeTiles.Count; t++)
                                    {
                                        StaticBackground.Invisibled.Add(DecorativeTile.DecorativeTiles[t]);
                                        StaticBackground.Preserve.Add(DecorativeTile.DecorativeTiles[t]);
                                    }

                                if (guiLevelName == helpLevel)
                                {
                                    // Only overlay tiles that are visible after loading take part
                                    // in the help toggle.
                                    List<DecorativeTile> decorativeTilesForHelp = new List<DecorativeTile>();
                                    for (int t = tileCnt; t < DecorativeTile.DecorativeTiles.Count; t++)
                                        if (DecorativeTile.DecorativeTiles[t].Visible)
                                            decorativeTilesForHelp.Add(DecorativeTile.DecorativeTiles[t]);
                                    string[][] particles = null;

                                    // Flips the visibility of every help tile; helpShown ends up
                                    // as the state of the last tile flipped. For a button, each
                                    // texture name gains or loses "_Active", and when the
                                    // "_Active" variant cannot be loaded the current texture is
                                    // kept.
                                    Action<Button> helpToggle = delegate(Button which)
                                    {
                                        bool helpShown = false;
                                        foreach (DecorativeTile dt in decorativeTilesForHelp)
                                            helpShown = (dt.Visible = !dt.Visible);
                                        if (which != null)
                                        {
                                            if (which.Texture != null)
                                                which.Texture = ContentLoad<TextureSections>(helpShown ? which.Texture.Name + "_Active" : which.Texture.Name.Replace("_Active", "")) ?? which.Texture;
                                            if (which.TextureOver != null)
                                                which.TextureOver = ContentLoad<TextureSections>(helpShown ? which.TextureOver.Name.Replace("_Over", "_Active_Over") : which.TextureOver.Name.Replace("_Active_Over", "_Over")) ?? which.TextureOver;
                                            if (which.TexturePush != null)
                                                which.TexturePush = ContentLoad<TextureSections>(helpShown ? which.TexturePush.Name.Replace("_Push", "_Active_Push") : which.TexturePush.Name.Replace("_Active_Push", "_Push")) ?? which.TexturePush;

                                            // particles is shared by every button wired below, and
                                            // each button sets it to its own set just before
                                            // calling the toggle. Names are rewritten in place
                                            // only when the changed name loads.
                                            if (particles != null)
                                                for (int p = 0; p < particles.Length; p++)
                                                    for (int q = 0; q < particles[p].Length; q++)
                                                        if (!string.IsNullOrEmpty(particles[p][q]))
                                                        {
                                                            TextureSections ts = ContentLoad<TextureSections>(helpShown ? particles[p][q] + "_Active" : particles[p][q].Replace("_Active", ""));
                                                            if (ts != null)
                                                                particles[p][q] = ts.Name;
                                                        }
                                        }
                                    };
                                    // The first call has no button and hides the help tiles right
                                    // after they load.
                                    helpToggle(null);

                                    // Only controls added by the overlay load are collected and
                                    // wired; controls that existed before are left alone.
                                    for (int c = controlCount; c < controls.Count; c++)
                                        if (controls[c] is Control)
                                        {
                                            controlList.Add((Control)controls[c]);
                                            string[][] buttonParticles; // each button toggles its own
                                            if (controls[c] is Button &&
                                                generics.TryGetValue((Button)controls[c], out buttonParticles))
                                                ((Button)controls[c]).Push += delegate(Button which) { particles = buttonParticles; helpToggle(which); };
                                        }
                                }
                                // Clears the additive state and restores the escape handler and
                                // level name, which the overlay load may have changed. break stops
                                // the search for this overlay.
                                LoadAdditiveCount = 0;
                                LoadAdditiveTo = null;

                                EscapePressed = prevEscapePressed;
                                level = thisLevel;
                                break;
                            }
                        }
                    }

                    // Controls from the overlays are enabled only after all overlays have loaded.
                    foreach (Control obj in controlList)
                        obj.Enabled = true;

                    #endregion
                }
                if (thisMode != LoadModes.Default && string.IsNullOrEmpty(LoadAdditiveTo) && !editorLaunched)
                {
                    #region Load one replay step and re-execute logic

                    // A non-default mode reloads the stored history for this level and steps back
                    // from its end. viewingReplay is turned off for that step-back and restored
                    // afterwards.
                    int lastStep = 0;
                    using (Stream stream = OpenLevelStorageStream(level, FileMode.Open))
                        lastStep = OrderHistory.Load(stream);
                    steps = lastStep - 1;
                    bool wasViewingReplay = viewingReplay;
                    viewingReplay = false;
                    ReplayStepBack(false);
                    viewingReplay = wasViewingReplay;

                    // Except in Solve mode, a history longer than the mode's value is cut short.
                    // For example, a mode with value 3 and 10 recorded steps sets steps to 4. A
                    // mode value of 0 or less gives 2 steps and switches to ViewReplay, which
                    // steps back once more.
                    if (thisMode != LoadModes.Solve)
                        if (steps > (int)thisMode)
                        {
                            if (thisMode == LoadModes.ViewReplay)
                                steps = 2;
                            else
                            {
                                steps = (int)thisMode + 1;
                                if (steps <= 1)
                                {
                                    steps = 2;
                                    thisMode = LoadModes.ViewReplay;
                                }
                            }

                            ReplayStepBack(false);
                            if (thisMode == LoadModes.ViewReplay)
                                ReplayStepBack(false);
                        }

                    // Kept so the full length of the loaded replay is known after steps has been
                    // cut back.
                    lastReplaySteps = lastStep - 1;

                    #endregion
                }
                LoadMode = LoadModes.Default;
                restarting = false;
                // The message shows the load time without the building and loading ticks, and the
                // build time on its own, both in the G1 format with one significant digit. A
                // Frequency of -1 means no timer is available, and no message is set.
                if (Frequency != -1)
                    SystemMessage = "LoadLevel: " + ((ElapsedTicks - total - BuildingTicks - LoadingTicks)/Frequency).ToString("G1") + " Build: " + (BuildingTicks/Frequency).ToString("G1");

                // In the editor, Preloading keeps the empty string set at the top of the delegate.
                if (!editorLaunched)
                    Preloading = null;
            };
                #endregion

            // A fade is used only for full loads outside the editor, when the fade duration is
            // non-zero, no autoload-once value was pending at the call and noFade is off.
            // Animation is paused and final is handed to Fade instead of running now.
            if (Settings.FadeDuration != 0 && !editorLaunched &&
                string.IsNullOrEmpty(LoadAdditiveTo) && string.IsNullOrEmpty(prevAutoloadOnce) && !noFade)
            {
                SetAnimationSpeed(0);
                Fade(final);
            }
            else
                final();
        }
    }
}
