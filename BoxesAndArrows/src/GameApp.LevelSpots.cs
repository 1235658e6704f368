/*
 * Turns a pushed level-spot button into either a direct level change or a generated menu of the
 * levels stored in the folder named after the target level file. LoadGroupedSpotLevel first
 * resolves an optional "AutoloadOnce" prefix in the shared load string. It then looks the target
 * up in menu.game.levels, and changes level by a relative index offset when the target is found.
 * Otherwise it collects the folder's levels and loads a layout level additively. It then builds or
 * reuses one button per folder level and works out each button's lock and progress state from the
 * packed LevelsStates value of the matching group spot. Each button's push handler installs a
 * GroupedLevelWon callback, which rewrites the progress file in the storage slot, adjusts jokers
 * and returns to the grouped menu.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.IO;
using System.Xml.Serialization;

#endregion

namespace Game
{
    public partial class GameApp
    {
        /// <summary>
        /// Shorthand for the Locked state, which is both compared against and passed to
        /// stateScope.ChangeState as its third argument throughout this method.
        /// </summary>
        private const GroupsDescription.LevelState LockedLevelState = GroupsDescription.LevelState.Locked;

        private sealed partial class LevelButtonScope
        {
        /// <summary>
        /// Called when a level is loaded.
        /// </summary>
        public void LoadGroupedSpotLevel(Button button)
        {
            // The button's state array comes from menu.game.buttonStates; only its first element
            // is read here, as the lock flag for this spot.
            GroupsDescription.LevelState[] states = null;
            if (button != null)
            {
                menu.game.buttonStates.TryGetValue(button, out states);
            }
            // Loading goes ahead when there is no button, no state entry, or the first state is
            // anything but Locked; a locked spot does nothing.
            if (button == null || states == null || states.Length == 0 || states[0] != LockedLevelState)
            {
                // Stays empty unless an AutoloadOnce rule fires; it is handed to
                // menu.game.postAutoloadOnce after a direct level change.
                string postAutoload = "";
                // The load string has the form "AutoloadOnceN first second"; for example
                // "AutoloadOnce2 a.lvl b.lvl" gives N = 2 and chooses between a.lvl and b.lvl.
                if (load.StartsWith("AutoloadOnce"))
                {
                    int value = 0;
                    // A missing or unparsable N after the prefix falls back to 0 rather than
                    // throwing.
                    if (!int.TryParse(load.Split()[0].Substring("AutoloadOnce".Length), out value))
                    {
                        value = 0;
                    }
                    // When the check passes, the first word becomes the level to load, and the
                    // second word is remembered for after that load.
                    if (stateScope.CheckAutoloadOnce(load.Split()[1], value))
                    {
                        string target = load.Split()[2];
                        for (int i = 0; i < menu.game.levels.Count; i++)
                        {
                            // Level entries may be stored with or without a leading "..\\", so
                            // both spellings are matched here and in the lookups below.
                            if (target == menu.game.levels[i] || "..\\" + target == menu.game.levels[i])
                            {
                                postAutoload = target;
                                break;
                            }
                        }
                        // The outer loop condition stops the search as soon as postAutoload is
                        // set, because the inner break leaves only the spot loop.
                        for (int i = 0; i < levelScope.groups.Count && string.IsNullOrEmpty(postAutoload); i++)
                        {
                            for (int j = 0; j < levelScope.groups[i].Spots.Count; j++)
                            {
                                if (levelScope.groups[i].Spots[j].Button == button)
                                {
                                    // When the target is not a known level, the remembered value
                                    // is instead the current level plus the group and spot indices
                                    // of the pushed button, separated by spaces.
                                    postAutoload = menu.game.level + " " + i + " " + j;
                                    
                                    break;
                                }
                            }
                        }
                        // The AutoloadOnce prefix is consumed here, so everything below sees a
                        // plain level path in load.
                        load = load.Split()[1];
                    }
                    else
                    {
                        load = load.Split()[2];
                    }
                }
                // Cleared first so a caller can tell whether either the direct change or the
                // folder menu below happened.
                levelScope.loadSuccessful = false;
                // Drops the four-character extension and appends a separator, so
                // "World\\Forest.lvl" names the folder "World\\Forest\\".
                string directory = load.Substring(0, load.Length - 4) + '\\';
                //So that c:\level.lvl\ == c:\level\ == c:\level\\ == c:\level\\\.
                if (directory.EndsWith("\\\\"))
                {
                    directory = directory.Substring(0, directory.Length - 1);
                }
                // One pass over all levels finds the current and target indices and also gathers
                // every level whose path is exactly directory plus file name.
                List<string> levelsInFolder = new List<string>();
                int currentIndex = -1;
                int loadIndex = -1;
                for (int i = 0; i < menu.game.levels.Count; i++)
                {
                    if (menu.game.level == menu.game.levels[i])
                    {
                        currentIndex = i;
                    }
                    if (load == menu.game.levels[i] || "..\\" + load == menu.game.levels[i])
                    {
                        loadIndex = i;
                    }
                    // Both indices must be known before changing level, because ChangeLevel takes
                    // an offset from the current level, not an absolute index.
                    if (currentIndex != -1 && loadIndex != -1)
                    {
                        levelScope.loadSuccessful = true;
                        if (additive)
                        {
                            // In additive mode the current level is recorded as the level to load
                            // into, and this is cleared again right after the change.
                            menu.game.LoadAdditiveTo = menu.game.level;
                        }
                        // Skips the fade when both names share the same stem: after removing
                        // "..\\", ".lvl" and trailing digits, "..\\Forest3.lvl" and "Forest12.lvl"
                        // both become "Forest".
                        if (style.passNoFade)
                        {
                            string[] strings = new string[] { menu.game.level, load };
                            for (int j = 0; j < strings.Length; j++)
                            {
                                if (strings[j].StartsWith("..\\"))
                                {
                                    strings[j] = strings[j].Substring("..\\".Length);
                                }
                                if (strings[j].EndsWith(".lvl"))
                                {
                                    strings[j] = strings[j].Substring(0, strings[j].Length - ".lvl".Length);
                                }
                                // Walks backwards and trims one character per digit, stopping at
                                // the first non-digit, so "Level2a" keeps its digit.
                                for (int k = strings[j].Length - 1; k >= 0; k--)
                                {
                                    if (strings[j][k] < '0' || strings[j][k] > '9')
                                    {
                                        break;
                                    }
                                    strings[j] = strings[j].Substring(0, strings[j].Length - 1);
                                }
                            }
                            if (strings[0] == strings[1])
                            {
                                menu.game.noFade = true;
                            }
                        }
                        // For example, with the current level at index 4 and the target at 7, this
                        // moves forward by 3.
                        menu.game.ChangeLevel(loadIndex - currentIndex);
                        // noFade, postAutoloadOnce and LoadAdditiveTo are set only around this one
                        // change and then reset or handed over.
                        menu.game.noFade = false;
                        menu.game.postAutoloadOnce = postAutoload;
                        menu.game.LoadAdditiveTo = null;
                        break;
                    }
                    foreach (string prefix in new string[] { "", "..\\" })
                    {
                        // A level belongs to the folder only when its whole path equals the folder
                        // plus its own file name, so subfolder entries do not match.
                        if (prefix + directory + Game.PathGetFileName(menu.game.levels[i]) == menu.game.levels[i])
                        {
                            levelsInFolder.Add(menu.game.levels[i]);
                        }
                    }
                }
                if (levelsInFolder.Count > 0)
                {
                    // Ordinal order sorts by character codes, so "Level10" comes before "Level2";
                    // button positions and state indices both follow this order.
                    levelsInFolder.Sort(string.CompareOrdinal);
                    levelScope.loadSuccessful = true;
                    // Stays null when the pushed button belongs to no group spot; every state
                    // lookup then reads from a packed value of 0.
                    GroupsDescription.GroupAndSpot selectedGroupAndSpot = null;
                    for (int row = 0; row < levelScope.groups.Count; row++)
                    {
                        for (int column = 0; column < levelScope.groups[row].Spots.Count; column++)
                        {
                            if (levelScope.groups[row].Spots[column].Button == button)
                            {
                                selectedGroupAndSpot = new GroupsDescription.GroupAndSpot(row, column);
                                break;
                            }
                        }
                        if (selectedGroupAndSpot != null)
                        {
                            break;
                        }
                    }
                    // The menu label is used later as the level name to return to after a spot
                    // level ends.
                    string groupedLevelMenu = menu.label;
                    // Stored without "..\\" and ".lvl", so "..\\World\\Forest.lvl" becomes
                    // "World\\Forest".
                    GroupsDescription.LastLoadedSpot = load;
                    if (GroupsDescription.LastLoadedSpot.StartsWith("..\\"))
                    {
                        GroupsDescription.LastLoadedSpot = GroupsDescription.LastLoadedSpot.Substring("..\\".Length);
                    }
                    if (GroupsDescription.LastLoadedSpot.EndsWith(".lvl"))
                    {
                        GroupsDescription.LastLoadedSpot = GroupsDescription.LastLoadedSpot.Substring(0, GroupsDescription.LastLoadedSpot.Length - ".lvl".Length);
                    }
                    // The layout level is picked by folder size: loading "World\\Forest.lvl" from
                    // level "Menu" with 3 folder levels looks for "World\\Menu3.lvl".
                    string archetype = Game.PathGetDirectoryName(load) + '\\' + Game.PathGetFileNameWithoutExtension(menu.game.level) + levelsInFolder.Count + ".lvl";
                    int menuIndex = -1;
                    int layoutIndex = -1;
                    for (int i = 0; i < menu.game.levels.Count; i++)
                    {
                        if (menu.game.level == menu.game.levels[i])
                        {
                            menuIndex = i;
                        }
                        if (archetype == menu.game.levels[i] || "..\\" + archetype == menu.game.levels[i])
                        {
                            layoutIndex = i;
                        }
                        if (menuIndex != -1 && layoutIndex != -1)
                        {
                            // The layout is loaded additively on top of the current level, and
                            // menu.game.level is restored afterwards so that later index lookups
                            // still find the menu.
                            string savedLevel = menu.game.level;
                            menu.game.LoadAdditiveTo = menu.game.level;
                            menu.game.ChangeLevel(layoutIndex - menuIndex);
                            menu.game.LoadAdditiveTo = null;
                            menu.game.level = savedLevel;
                            break;
                        }
                    }
                    for (int i = 0; i < levelsInFolder.Count; i++)
                    {
                        Button buttonSpot = null;
                        // Button captions are the translated file names with underscores turned
                        // into spaces.
                        string normalized = Localization.Translate(Game.PathGetFileNameWithoutExtension(levelsInFolder[i])).Replace('_',' ');
                        // Buttons already in menu.game.generics are used first, one per folder
                        // level, each removed from the dictionary once taken; new buttons are
                        // built only when none remain.
                        if (menu.game.generics.Count > 0)
                        {
                            foreach (KeyValuePair<Button, string[][]> keyValuePair in menu.game.generics)
                            {
                                buttonSpot = keyValuePair.Key;
                                buttonSpot.Text = normalized;
                                menu.game.generics.Remove(keyValuePair.Key);
                                break;
                            }
                        }
                        else
                        {
                            // Preloading is blanked only while the button's sounds are loaded,
                            // then restored.
                            string preloading = menu.game.Preloading;
                            menu.game.Preloading = "";
                            buttonSpot = new Button(Sprite.EmptyTexture, Sprite.EmptyTexture, Sprite.EmptyTexture, Sprite.EmptyTexture, menu.game.ContentLoad<SoundEffect>(style.sound[1] ?? ""), null, menu.game.ContentLoad<SoundEffect>(style.sound[2] ?? ""), menu.game.ContentLoad<SoundEffect>(style.sound[0] ?? ""), null);
                            menu.game.Preloading = preloading;
                            buttonSpot.Font = style.font[0];
                            buttonSpot.TextColor = style.textColor[0].Value;
                            buttonSpot.TextScale = style.textScale[0].Value;
                            buttonSpot.Layer = GUI;
                            buttonSpot.Text = normalized;
                            // The ratio of measured text size to button size; scaling the button
                            // up by it and the text down by it makes the button frame the caption.
                            Vector2 textResizeFactor = buttonSpot.TextScale * ((buttonSpot.Font ?? Sprite.DefaultFont).MeasureString(buttonSpot.Text) / new Vector2(buttonSpot.Width, buttonSpot.Height));
                            buttonSpot.Scale = textResizeFactor * buttonSpot.Scale;
                            buttonSpot.TextScale = Vector2.One / textResizeFactor * buttonSpot.TextScale;
                            // Stacks the buttons vertically around zero: with 3 buttons of height
                            // 40 they sit at -40, 0 and 40.
                            buttonSpot.Position = new Vector2(0, i * buttonSpot.Height - 0.5f * ((levelsInFolder.Count - 1) * buttonSpot.Height));
                            style.ApplyHandleButtonStates(buttonSpot);
                            // A lone generated button is hidden, because the single-level case is
                            // clicked automatically further down.
                            if (levelsInFolder.Count == 1)
                            {
                                buttonSpot.Visible = false;
                            }
                        }
                        string spot = levelsInFolder[i];
                        // Index of the first level whose state is Unvisited or Visited, or
                        // int.MaxValue when the End marker comes first.
                        int firstUnsolved = 0;
                        while (true)
                        {
                            // Each state is read from the value ChangeState returns for this index
                            // with the Locked argument, cast back to a LevelState.
                            GroupsDescription.LevelState state = (GroupsDescription.LevelState)stateScope.ChangeState(selectedGroupAndSpot == null ? 0ul : levelScope.groups[selectedGroupAndSpot.Group].Spots[selectedGroupAndSpot.Spot].LevelsStates, firstUnsolved, LockedLevelState);
                            if (state == GroupsDescription.LevelState.End)
                            {
                                firstUnsolved = int.MaxValue;
                                break;
                            }
                            if (state == GroupsDescription.LevelState.Unvisited || state == GroupsDescription.LevelState.Visited)
                            {
                                break;
                            }
                            firstUnsolved++;
                        }
                        GroupsDescription.LevelState consideredStateValue = (GroupsDescription.LevelState)stateScope.ChangeState(selectedGroupAndSpot == null ? 0ul : levelScope.groups[selectedGroupAndSpot.Group].Spots[selectedGroupAndSpot.Spot].LevelsStates, i, LockedLevelState);
                        bool locked = false;
                        // Levels after the first unsolved one are locked, except the last
                        // bonusLevels entries; for example, with states Solved, Solved, Visited,
                        // Unvisited, 5 levels and 1 bonus, only index 3 is locked.
                        if (i > firstUnsolved && i < (levelsInFolder.Count - bonusLevels))
                        {
                            locked = true;
                        }
                        GroupsDescription.LevelState[] states2 = null;
                        menu.game.buttonStates.TryGetValue(buttonSpot, out states2);
                        if (states2 != null && states2.Length > 0)
                        {
                            // The lock or progress state is written into the button's existing
                            // state array; Unvisited is shown as Visited when there are no bonus
                            // levels.
                            states2[0] = (locked ? LockedLevelState : consideredStateValue);
                            if (states2[0] == GroupsDescription.LevelState.Unvisited && bonusLevels == 0)
                            {
                                states2[0] = GroupsDescription.LevelState.Visited;
                            }
                        }
                        // Textured buttons switch artwork by name suffix, such as "_Locked" or
                        // "_Solved", using the same Unvisited-to-Visited rule as above.
                        if (buttonSpot.Texture != Sprite.EmptyTexture)
                        {
                            string suffix = "_" + (locked ? "Locked" : consideredStateValue.ToString());
                            if (!locked && consideredStateValue == GroupsDescription.LevelState.Unvisited && bonusLevels == 0)
                            {
                                suffix = "_" + GroupsDescription.LevelState.Visited.ToString();
                            }
                            string textureName = buttonSpot.Texture.Name;
                            if (!Game.EndsWith(textureName, suffix))
                            {
                                // Strips any known suffix first: j = -1 tries "Locked", and then
                                // each enum value in turn; the loop ends when a value has no name,
                                // because ToString then returns the number.
                                for (int j = -1; true; j++)
                                {
                                    string suffixFound = j == -1 ? "Locked" : ((GroupsDescription.LevelState)j).ToString();
                                    if (j != -1 && suffixFound == j.ToString())
                                    {
                                        break;
                                    }
                                    if (Game.EndsWith(textureName, "_" + suffixFound))
                                    {
                                        textureName = textureName.Substring(0, textureName.Length - ("_" + suffixFound).Length);
                                        break;
                                    }
                                }
                                textureName += suffix;
                                // Over and push textures and the sounds are looked up by the same
                                // base name, and a sound that fails to load keeps the button's
                                // previous one.
                                buttonSpot.Texture = menu.game.ContentLoad<TextureSections>(textureName);
                                buttonSpot.TextureOver = menu.game.ContentLoad<TextureSections>(textureName + "_Over");
                                buttonSpot.TexturePush = menu.game.ContentLoad<TextureSections>(textureName + "_Push");
                                buttonSpot.SoundEffectOver = menu.game.ContentLoad<SoundEffect>(textureName + "_Overed") ?? buttonSpot.SoundEffectOver;
                                buttonSpot.SoundEffectUnover = menu.game.ContentLoad<SoundEffect>(textureName + "_Unover") ?? buttonSpot.SoundEffectUnover;
                                buttonSpot.SoundEffectPush = menu.game.ContentLoad<SoundEffect>(textureName + "_Pushed") ?? buttonSpot.SoundEffectPush;
                                buttonSpot.SoundEffectUnpush = menu.game.ContentLoad<SoundEffect>(textureName + "_Unpush") ?? buttonSpot.SoundEffectUnpush;
                                buttonSpot.SoundEffectAction = menu.game.ContentLoad<SoundEffect>(textureName + "_Action") ?? buttonSpot.SoundEffectAction;
                            }
                        }
                        // The level path without ".lvl" is the key under which this folder's
                        // packed states are stored in the progress file.
                        string statesSpot = load;
                        if (Game.EndsWith(statesSpot, ".lvl"))
                        {
                            statesSpot = statesSpot.Substring(0, statesSpot.Length - ".lvl".Length);
                        }
                        // The for loop's i is one variable shared by every iteration, so each
                        // button's delegates capture this per-iteration copy instead.
                        int index = i;
                        // Declared before it is assigned so the autoload delegate below can call
                        // the same handler the button uses.
                        Action<Button> LoadSpotLevel = null;
                        LoadSpotLevel = delegate(Button b)
                        {
                            GroupsDescription.LevelState state = (GroupsDescription.LevelState)stateScope.ChangeState(selectedGroupAndSpot == null ? 0ul : levelScope.groups[selectedGroupAndSpot.Group].Spots[selectedGroupAndSpot.Spot].LevelsStates, index, LockedLevelState);
                            // A joker is offered only without bonus levels, with jokers left, on
                            // an unsolved level, and in a group that is not the last.
                            menu.game.jokerAvailable = bonusLevels == 0 && menu.game.jokers > 0 && (state == GroupsDescription.LevelState.Unvisited || state == GroupsDescription.LevelState.Visited) && selectedGroupAndSpot != null && selectedGroupAndSpot.Group < levelScope.groups.Count - 1;
                            // load is pointed at the chosen level only for the LoadLevel call, and
                            // is then set back to the folder's own path.
                            load = spot;
                            // Runs when a level ends; it returns false and does nothing if the
                            // level that ended is not this spot.
                            menu.game.GroupedLevelWon = delegate(Results result)
                            {
                                menu.game.jokerAvailable = true;
                                bool returnValue = false;
                                if (menu.game.level == spot)
                                {
                                    returnValue = true;
                                    ulong singleSpotValues = 0;
                                    // Progress is recorded only when there is more than one group.
                                    if (levelScope.groups.Count > 1)
                                    {
                                        // Starts true, so a missing entry or a failed read counts
                                        // the level as not solved before.
                                        bool lastSpotSolved = true;
                                        using (StringWriter writer = new StringWriter())
                                        {
                                            string content = null;
                                            {
                                                bool wasSaved = false;
                                                List<string> autoloadOnces = null;
                                                GroupsDescription.LevelState oldStateValue = GroupsDescription.LevelState.Unvisited;
                                                // A win with steps of -1 gives JokerSet; a win
                                                // within stepsLimit + 1 steps, or with no limit,
                                                // gives Mastered; any other win gives Solved;
                                                // anything else gives Visited. For example, with a
                                                // limit of 10, 11 steps gives Mastered and 12 gives
                                                // Solved.
                                                GroupsDescription.LevelState newStateValue = menu.game.Result == Results.Won ? menu.game.steps == -1 ? GroupsDescription.LevelState.JokerSet : menu.game.steps <= menu.game.stepsLimit + 1 || menu.game.stepsLimit == 0 ? GroupsDescription.LevelState.Mastered : GroupsDescription.LevelState.Solved : GroupsDescription.LevelState.Visited;
                                                try
                                                {
                                                    byte[] cache = null;
                                                    using (Stream stream = Game.OpenStorageStream(menu.game.Slot + menu.game.Progress, FileMode.Open))
                                                    {
                                                        // The file is read into memory and closed before any
                                                        // rewrite, and content keeps the original text for
                                                        // the comparison below.
                                                        cache = new byte[stream.Length];
                                                        stream.Read(cache, 0, (int)stream.Length);
                                                    }
                                                    using (StreamReader reader = new StreamReader(new MemoryStream(cache)))
                                                    {
                                                        content = reader.ReadToEnd();
                                                        reader.BaseStream.Position = 0;
                                                        while ((style.line = reader.ReadLine()) != null)
                                                        {
                                                            // From the "[AutoloadOnce]" header onward, every
                                                            // line is kept as it is and moved to the end of the
                                                            // rewritten file.
                                                            if (style.line == "[AutoloadOnce]")
                                                            {
                                                                if (autoloadOnces == null)
                                                                {
                                                                    autoloadOnces = new List<string>();
                                                                }
                                                            }
                                                            if (autoloadOnces != null)
                                                            {
                                                                autoloadOnces.Add(style.line);
                                                            }
                                                            else
                                                            {
                                                                string[] words = style.line.Split();
                                                                // Each line is a folder key followed by its packed
                                                                // state value; only this folder's line is changed.
                                                                if (words[0] == statesSpot)
                                                                {
                                                                    wasSaved = true;
                                                                    // A stored -1 leaves the line as it is and marks the
                                                                    // level as solved before.
                                                                    if (words[1] == (-1).ToString())
                                                                    {
                                                                        lastSpotSolved = false;
                                                                    }
                                                                    else
                                                                    {
                                                                        oldStateValue = (GroupsDescription.LevelState)stateScope.ChangeState(ulong.Parse(words[1]), index, LockedLevelState);
                                                                        // True only when this level had not yet been solved,
                                                                        // which gates the follow-up checks after a win.
                                                                        lastSpotSolved = oldStateValue == GroupsDescription.LevelState.Unvisited || oldStateValue == GroupsDescription.LevelState.Visited;
                                                                        singleSpotValues = stateScope.ChangeState(ulong.Parse(words[1]), index, newStateValue);
                                                                        style.line = words[0] + " " + singleSpotValues;
                                                                    }
                                                                }
                                                                // Empty lines are dropped, so the file is written
                                                                // back without blank lines in the state section.
                                                                if (!string.IsNullOrEmpty(style.line))
                                                                {
                                                                    writer.WriteLine(style.line);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                }
                                                if (!wasSaved)
                                                {
                                                    // A new entry gets the new state at this index and
                                                    // the End marker at the folder's level count, so
                                                    // scans over it know where to stop.
                                                    singleSpotValues = stateScope.ChangeState(stateScope.ChangeState(0ul, index, newStateValue), levelsInFolder.Count, GroupsDescription.LevelState.End);
                                                    writer.WriteLine(statesSpot + " " + singleSpotValues);
                                                }
                                                if (autoloadOnces != null)
                                                {
                                                    writer.WriteLine();
                                                    foreach (string autoloadOnce in autoloadOnces)
                                                    {
                                                        writer.WriteLine(autoloadOnce);
                                                    }
                                                }
                                                string write = writer.ToString();
                                                // The file and the joker count change only when the
                                                // text actually differs.
                                                if (content != write)
                                                {
                                                    using (StreamWriter file = new StreamWriter(Game.OpenStorageStream(menu.game.Slot + menu.game.Progress, FileMode.Create)))
                                                    {
                                                        file.Write(write);
                                                    }
                                                    // Using a joker costs one; solving a level that held
                                                    // a joker gives it back.
                                                    if (menu.game.steps == -1)
                                                    {
                                                        menu.game.jokers--;
                                                    }
                                                    else if (oldStateValue == GroupsDescription.LevelState.JokerSet)
                                                    {
                                                        if (newStateValue == GroupsDescription.LevelState.Solved || newStateValue == GroupsDescription.LevelState.Mastered)
                                                        {
                                                            menu.game.jokers++;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // After a first win, the next unsolved level is found so
                                        // it can be autoloaded, or the group spot is cleared once
                                        // every level is solved.
                                        if (menu.game.Result == Results.Won)
                                        {
                                            if (lastSpotSolved)
                                            {
                                                bool finished = true;
                                                int next = 0;
                                                while (true)
                                                {
                                                    GroupsDescription.LevelState nextState = (GroupsDescription.LevelState)stateScope.ChangeState(singleSpotValues, next, LockedLevelState);
                                                    if (nextState == GroupsDescription.LevelState.End)
                                                    {
                                                        break;
                                                    }
                                                    if (nextState == GroupsDescription.LevelState.Unvisited || nextState == GroupsDescription.LevelState.Visited)
                                                    {
                                                        // Only the level right after the one just won is
                                                        // autoloaded, and only when WinToNextLevel is on and
                                                        // there are no bonus levels.
                                                        if (menu.game.Settings.WinToNextLevel && bonusLevels == 0 && next == index + 1 && levelsInFolder.Count > next)
                                                        {
                                                            menu.game.autoLoadSpotLevel = levelsInFolder[next];
                                                        }
                                                        finished = false;
                                                        break;
                                                    }
                                                    next++;
                                                }
                                                if (finished)
                                                {
                                                    // selectedGroupAndSpot is a captured local shared
                                                    // with the other handlers created here, so clearing
                                                    // it also affects their later state lookups.
                                                    selectedGroupAndSpot = null;
                                                }
                                            }
                                        }
                                        if (levelsInFolder.Count == 1)
                                        {
                                            selectedGroupAndSpot = null;
                                        }
                                    }
                                    {
                                        // The played level and the grouped menu level are found by
                                        // name, so the return below can be passed as a relative
                                        // offset.
                                        int playedIndex = -1;
                                        int groupedMenuIndex = -1;
                                        for (int k = 0; k < menu.game.levels.Count; k++)
                                        {
                                            if (menu.game.level == menu.game.levels[k])
                                            {
                                                playedIndex = k;
                                            }
                                            if (groupedLevelMenu == menu.game.levels[k])
                                            {
                                                groupedMenuIndex = k;
                                            }
                                            if (playedIndex != -1 && groupedMenuIndex != -1)
                                            {
                                                // The current selection is published before leaving,
                                                // so it is kept after the level change.
                                                GroupsDescription.SelectedGroupAndSpot = selectedGroupAndSpot;
                                                //Shows interstitial if (player takes more than 30 seconds to solve a level) && (interstitial is cached)
                                                if (menu.game.levelStartTicks > 0)
                                                {
                                                    // levelStartTicks uses DateTime ticks, so
                                                    // subtracting it and converting gives the time spent
                                                    // in the level.
                                                    if (TimeSpan.FromTicks(DateTime.Now.Ticks - menu.game.levelStartTicks).TotalSeconds > 30 && SDKs.Interstitials.HasCachedInterstitial())
                                                    {
                                                        SDKs.Interstitials.ShowInterstitial();
                                                        SDKs.Interstitials.CacheInterstitial();
                                                    }
                                                }
                                                // Reset so the next level's timing starts from zero
                                                // and does not show the interstitial again.
                                                menu.game.levelStartTicks = 0;
                                                menu.game.ChangeLevel(groupedMenuIndex - playedIndex); //Returns to GroupedLevelMenu
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    returnValue = false;
                                }
                                return returnValue;
                            };
                            LoadLevel(b);
                            // Puts load back to the folder's path, so a later push on any spot
                            // resolves the same folder.
                            load = statesSpot + ".lvl";
                        };
                        // Each button keeps its own handler, which captures its level path, its
                        // index and the folder list.
                        buttonSpot.Push += LoadSpotLevel;
                        menu.game.controls.Add(buttonSpot);
                        //Autoloads the click on a single level spot.
                        if (levelsInFolder.Count == 1 || menu.game.autoLoadSpotLevel == spot || "..\\" + menu.game.autoLoadSpotLevel == spot)
                        {
                            Action<GameTime> AutoLoadSpotLevel = null;
                            // The countdown post-decrements, so the click fires on the fourth
                            // UpdateEnds call: the values 3, 2 and 1 pass and 0 triggers.
                            int autoLoadSpotLevelCount = 3;
                            AutoLoadSpotLevel = delegate(GameTime gameTime)
                            {
                                if (autoLoadSpotLevelCount-- == 0)
                                {
                                    // Unsubscribes before loading, so the handler runs only once.
                                    menu.game.UpdateEnds -= AutoLoadSpotLevel;
                                    float fadeDurationTmp = menu.game.Settings.FadeDuration;
                                    // The fade is skipped only when moving on to the next level of
                                    // a folder with more than one level; the previous duration is
                                    // restored right after.
                                    if (menu.game.Settings.WinToNextLevel && levelsInFolder.Count != 1)
                                    {
                                        menu.game.Settings.FadeDuration = 0;
                                    }
                                    LoadSpotLevel(buttonSpot);
                                    menu.game.Settings.FadeDuration = fadeDurationTmp;
                                }
                            };
                            menu.game.UpdateEnds += AutoLoadSpotLevel;
                        }
                    }
                }
            }
        }
        }
    }
}
