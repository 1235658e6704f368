#region Using Directives

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Standard;
using System.IO;
using System.Xml.Serialization;

#endregion

namespace Game
{
    public partial class GameApp
    {
        private const GroupsDescription.LevelState LockedLevelState = (GroupsDescription.LevelState)(-1);

        /// <summary>
        /// Called when a level is loaded.
        /// </summary>
        public void LoadGroupedSpotLevel(Button button)
        {
            GroupsDescription.LevelState[] states = null;
            if (button != null)
            {
                buttonStates.TryGetValue(button, out states);
            }
            if (button == null || states == null || states.Length == 0 || states[0] != LockedLevelState)
            {
                string success = "";
                if (load.StartsWith("AutoloadOnce"))
                {
                    int value = 0;
                    if (!int.TryParse(load.Split()[0].Substring("AutoloadOnce".Length), out value))
                    {
                        value = 0;
                    }
                    if (CheckAutoloadOnce(load.Split()[1], value))
                    {
                        string target = load.Split()[2];
                        for (int i = 0; i < levels.Count; i++)
                        {
                            if (target == levels[i] || "..\\" + target == levels[i])
                            {
                                success = target;
                                break;
                            }
                        }
                        for (int i = 0; i < groups.Count && string.IsNullOrEmpty(success); i++)
                        {
                            for (int j = 0; j < groups[i].Spots.Count; j++)
                            {
                                if (groups[i].Spots[j].Button == button)
                                {
                                    success = level + " " + i + " " + j;
                                    
                                    break;
                                }
                            }
                        }
                        load = load.Split()[1];
                    }
                    else
                    {
                        load = load.Split()[2];
                    }
                }
                loadSuccessful = false;
                string directory = load.Substring(0, load.Length - 4) + '\\';
                //So that c:\level.lvl\ == c:\level\ == c:\level\\ == c:\level\\\.
                if (directory.EndsWith("\\\\"))
                {
                    directory = directory.Substring(0, directory.Length - 1);
                }
                List<string> levelsInFolder = new List<string>();
                int now = -1;
                int main = -1;
                for (int i = 0; i < levels.Count; i++)
                {
                    if (level == levels[i])
                    {
                        now = i;
                    }
                    if (load == levels[i] || "..\\" + load == levels[i])
                    {
                        main = i;
                    }
                    if (now != -1 && main != -1)
                    {
                        loadSuccessful = true;
                        if (additive)
                        {
                            LoadAdditiveTo = level;
                        }
                        if (passNoFade)
                        {
                            string[] strings = new string[] { level, load };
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
                                noFade = true;
                            }
                        }
                        ChangeLevel(main - now);
                        noFade = false;
                        postAutoloadOnce = success;
                        LoadAdditiveTo = null;
                        break;
                    }
                    foreach (string prefix in new string[] { "", "..\\" })
                    {
                        if (prefix + directory + Game.PathGetFileName(levels[i]) == levels[i])
                        {
                            levelsInFolder.Add(levels[i]);
                        }
                    }
                }
                if (levelsInFolder.Count > 0)
                {
                    levelsInFolder.Sort(string.CompareOrdinal);
                    loadSuccessful = true;
                    GroupsDescription.GroupAndSpot selectedGroupAndSpot = null;
                    for (int row = 0; row < groups.Count; row++)
                    {
                        for (int column = 0; column < groups[row].Spots.Count; column++)
                        {
                            if (groups[row].Spots[column].Button == button)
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
                    string groupedLevelMenu = groupedLevelMenu_;
                    GroupsDescription.LastLoadedSpot = load;
                    if (GroupsDescription.LastLoadedSpot.StartsWith("..\\"))
                    {
                        GroupsDescription.LastLoadedSpot = GroupsDescription.LastLoadedSpot.Substring("..\\".Length);
                    }
                    if (GroupsDescription.LastLoadedSpot.EndsWith(".lvl"))
                    {
                        GroupsDescription.LastLoadedSpot = GroupsDescription.LastLoadedSpot.Substring(0, GroupsDescription.LastLoadedSpot.Length - ".lvl".Length);
                    }
                    string archetype = Game.PathGetDirectoryName(load) + '\\' + Game.PathGetFileNameWithoutExtension(level) + levelsInFolder.Count + ".lvl";
                    int searchedColor = -1;
                    int target = -1;
                    for (int i = 0; i < levels.Count; i++)
                    {
                        if (level == levels[i])
                        {
                            searchedColor = i;
                        }
                        if (archetype == levels[i] || "..\\" + archetype == levels[i])
                        {
                            target = i;
                        }
                        if (searchedColor != -1 && target != -1)
                        {
                            string base_ = level;
                            LoadAdditiveTo = level;
                            ChangeLevel(target - searchedColor);
                            LoadAdditiveTo = null;
                            level = base_;
                            break;
                        }
                    }
                    for (int i = 0; i < levelsInFolder.Count; i++)
                    {
                        Button buttonSpot = null;
                        string normalized = Localization.Translate(Game.PathGetFileNameWithoutExtension(levelsInFolder[i])).Replace('_',' ');
                        if (generics.Count > 0)
                        {
                            foreach (KeyValuePair<Button, string[][]> keyValuePair in generics)
                            {
                                buttonSpot = keyValuePair.Key;
                                buttonSpot.Text = normalized;
                                generics.Remove(keyValuePair.Key);
                                break;
                            }
                        }
                        else
                        {
                            string preloading = Preloading;
                            Preloading = "";
                            buttonSpot = new Button(Sprite.EmptyTexture, Sprite.EmptyTexture, Sprite.EmptyTexture, Sprite.EmptyTexture, ContentLoad<SoundEffect>(sound[1] ?? ""), null, ContentLoad<SoundEffect>(sound[2] ?? ""), ContentLoad<SoundEffect>(sound[0] ?? ""), null);
                            Preloading = preloading;
                            buttonSpot.Font = font[0];
                            buttonSpot.TextColor = textColor[0].Value;
                            buttonSpot.TextScale = textScale[0].Value;
                            buttonSpot.Layer = GUI;
                            buttonSpot.Text = normalized;
                            Vector2 textResizeFactor = buttonSpot.TextScale * ((buttonSpot.Font ?? Sprite.DefaultFont).MeasureString(buttonSpot.Text) / new Vector2(buttonSpot.Width, buttonSpot.Height));
                            buttonSpot.Scale = textResizeFactor * buttonSpot.Scale;
                            buttonSpot.TextScale = Vector2.One / textResizeFactor * buttonSpot.TextScale;
                            buttonSpot.Position = new Vector2(0, i * buttonSpot.Height - 0.5f * ((levelsInFolder.Count - 1) * buttonSpot.Height));
                            ApplyHandleButtonStates(buttonSpot);
                            if (levelsInFolder.Count == 1)
                            {
                                buttonSpot.Visible = false;
                            }
                        }
                        string spot = levelsInFolder[i];
                        int ahead = 0;
                        while (true)
                        {
                            GroupsDescription.LevelState solved = (GroupsDescription.LevelState)ChangeState(groups[selectedGroupAndSpot.Group].Spots[selectedGroupAndSpot.Spot].LevelsStates, ahead, LockedLevelState);
                            if (solved == GroupsDescription.LevelState.End)
                            {
                                ahead = int.MaxValue;
                                break;
                            }
                            if (solved == GroupsDescription.LevelState.Unvisited || solved == GroupsDescription.LevelState.Visited)
                            {
                                break;
                            }
                            ahead++;
                        }
                        GroupsDescription.LevelState consideredStateValue = (GroupsDescription.LevelState)ChangeState(groups[selectedGroupAndSpot.Group].Spots[selectedGroupAndSpot.Spot].LevelsStates, i, LockedLevelState);
                        bool locked = false;
                        if (i > ahead && i < (levelsInFolder.Count - bonusLevels))
                        {
                            locked = true;
                        }
                        GroupsDescription.LevelState[] states2 = null;
                        buttonStates.TryGetValue(buttonSpot, out states2);
                        if (states2 != null && states2.Length > 0)
                        {
                            states2[0] = (locked ? LockedLevelState : consideredStateValue);
                            if (states2[0] == GroupsDescription.LevelState.Unvisited && bonusLevels == 0)
                            {
                                states2[0] = GroupsDescription.LevelState.Visited;
                            }
                        }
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
                                buttonSpot.Texture = ContentLoad<TextureSections>(textureName);
                                buttonSpot.TextureOver = ContentLoad<TextureSections>(textureName + "_Over");
                                buttonSpot.TexturePush = ContentLoad<TextureSections>(textureName + "_Push");
                                buttonSpot.SoundEffectOver = ContentLoad<SoundEffect>(textureName + "_Overed") ?? buttonSpot.SoundEffectOver;
                                buttonSpot.SoundEffectUnover = ContentLoad<SoundEffect>(textureName + "_Unover") ?? buttonSpot.SoundEffectUnover;
                                buttonSpot.SoundEffectPush = ContentLoad<SoundEffect>(textureName + "_Pushed") ?? buttonSpot.SoundEffectPush;
                                buttonSpot.SoundEffectUnpush = ContentLoad<SoundEffect>(textureName + "_Unpush") ?? buttonSpot.SoundEffectUnpush;
                                buttonSpot.SoundEffectAction = ContentLoad<SoundEffect>(textureName + "_Action") ?? buttonSpot.SoundEffectAction;
                            }
                        }
                        string statesSpot = load;
                        if (Game.EndsWith(statesSpot, ".lvl"))
                        {
                            statesSpot = statesSpot.Substring(0, statesSpot.Length - ".lvl".Length);
                        }
                        int index = i;
                        Action<Button> LoadSpotLevel = null;
                        LoadSpotLevel = delegate(Button b)
                        {
                            GroupsDescription.LevelState solved = (GroupsDescription.LevelState)ChangeState(groups[selectedGroupAndSpot.Group].Spots[selectedGroupAndSpot.Spot].LevelsStates, index, LockedLevelState);
                            jokerAvailable = bonusLevels == 0 && jokers > 0 && (solved == GroupsDescription.LevelState.Unvisited || solved == GroupsDescription.LevelState.Visited) && selectedGroupAndSpot.Group < groups.Count - 1;
                            load = spot;
                            GroupedLevelWon = delegate(Results result)
                            {
                                jokerAvailable = true;
                                bool returnValue = false;
                                if (level == spot)
                                {
                                    returnValue = true;
                                    ulong singleSpotValues = 0;
                                    if (groups.Count > 1)
                                    {
                                        bool lastSpotSolved = true;
                                        using (StringWriter writer = new StringWriter())
                                        {
                                            string content = null;
                                            {
                                                bool wasSaved = false;
                                                List<string> autoloadOnces = null;
                                                GroupsDescription.LevelState oldStateValue = GroupsDescription.LevelState.Unvisited;
                                                GroupsDescription.LevelState newStateValue = Result == Results.Won ? steps == -1 ? GroupsDescription.LevelState.JokerSet : steps <= stepsLimit + 1 || stepsLimit == 0 ? GroupsDescription.LevelState.Mastered : GroupsDescription.LevelState.Solved : GroupsDescription.LevelState.Visited;
                                                try
                                                {
                                                    byte[] cache = null;
                                                    using (Stream stream = Game.OpenStorageStream(Slot + Progress, FileMode.Open))
                                                    {
                                                        cache = new byte[stream.Length];
                                                        stream.Read(cache, 0, (int)stream.Length);
                                                    }
                                                    using (StreamReader reader = new StreamReader(new MemoryStream(cache)))
                                                    {
                                                        content = reader.ReadToEnd();
                                                        reader.BaseStream.Position = 0;
                                                        while ((line = reader.ReadLine()) != null)
                                                        {
                                                            if (line == "[AutoloadOnce]")
                                                            {
                                                                if (autoloadOnces == null)
                                                                {
                                                                    autoloadOnces = new List<string>();
                                                                }
                                                            }
                                                            if (autoloadOnces != null)
                                                            {
                                                                autoloadOnces.Add(line);
                                                            }
                                                            else
                                                            {
                                                                string[] words = line.Split();
                                                                if (words[0] == statesSpot)
                                                                {
                                                                    wasSaved = true;
                                                                    if (words[1] == (-1).ToString())
                                                                    {
                                                                        lastSpotSolved = false;
                                                                    }
                                                                    else
                                                                    {
                                                                        oldStateValue = (GroupsDescription.LevelState)ChangeState(ulong.Parse(words[1]), index, LockedLevelState);
                                                                        lastSpotSolved = oldStateValue == GroupsDescription.LevelState.Unvisited || oldStateValue == GroupsDescription.LevelState.Visited;
                                                                        singleSpotValues = ChangeState(ulong.Parse(words[1]), index, newStateValue);
                                                                        line = words[0] + " " + singleSpotValues;
                                                                    }
                                                                }
                                                                if (!string.IsNullOrEmpty(line))
                                                                {
                                                                    writer.WriteLine(line);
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
                                                    singleSpotValues = ChangeState(ChangeState(0ul, index, newStateValue), levelsInFolder.Count, GroupsDescription.LevelState.End);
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
                                                if (content != write)
                                                {
                                                    using (StreamWriter file = new StreamWriter(Game.OpenStorageStream(Slot + Progress, FileMode.Create)))
                                                    {
                                                        file.Write(write);
                                                    }
                                                    if (steps == -1)
                                                    {
                                                        jokers--;
                                                    }
                                                    else if (oldStateValue == GroupsDescription.LevelState.JokerSet)
                                                    {
                                                        if (newStateValue == GroupsDescription.LevelState.Solved || newStateValue == GroupsDescription.LevelState.Mastered)
                                                        {
                                                            jokers++;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        if (Result == Results.Won)
                                        {
                                            if (lastSpotSolved)
                                            {
                                                bool finished = true;
                                                int next = 0;
                                                while (true)
                                                {
                                                    GroupsDescription.LevelState nextState = (GroupsDescription.LevelState)ChangeState(singleSpotValues, next, LockedLevelState);
                                                    if (nextState == GroupsDescription.LevelState.End)
                                                    {
                                                        break;
                                                    }
                                                    if (nextState == GroupsDescription.LevelState.Unvisited || nextState == GroupsDescription.LevelState.Visited)
                                                    {
                                                        if (Settings.WinToNextLevel && bonusLevels == 0 && next == index + 1 && levelsInFolder.Count > next)
                                                        {
                                                            autoLoadSpotLevel = levelsInFolder[next];
                                                        }
                                                        finished = false;
                                                        break;
                                                    }
                                                    next++;
                                                }
                                                if (finished)
                                                {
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
                                        int update = -1;
                                        int operation = -1;
                                        for (int k = 0; k < levels.Count; k++)
                                        {
                                            if (level == levels[k])
                                            {
                                                update = k;
                                            }
                                            if (groupedLevelMenu == levels[k])
                                            {
                                                operation = k;
                                            }
                                            if (update != -1 && operation != -1)
                                            {
                                                GroupsDescription.SelectedGroupAndSpot = selectedGroupAndSpot;
                                                //Shows interstitial if (player takes more than 30 seconds to solve a level) && (interstitial is cached)
                                                if (levelStartTicks > 0)
                                                {
                                                    if (TimeSpan.FromTicks(DateTime.Now.Ticks - levelStartTicks).TotalSeconds > 30 && SDKs.Interstitials.HasCachedInterstitial())
                                                    {
                                                        SDKs.Interstitials.ShowInterstitial();
                                                        SDKs.Interstitials.CacheInterstitial();
                                                    }
                                                }
                                                levelStartTicks = 0;
                                                ChangeLevel(operation - update); //Returns to GroupedLevelMenu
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
                        };
                        buttonSpot.Push += LoadSpotLevel;
                        controls.Add(buttonSpot);
                        //Autoloads the click on a single level spot.
                        if (levelsInFolder.Count == 1 || autoLoadSpotLevel == spot || "..\\" + autoLoadSpotLevel == spot)
                        {
                            Action<GameTime> AutoLoadSpotLevel = null;
                            int autoLoadSpotLevelCount = 3;
                            AutoLoadSpotLevel = delegate(GameTime gameTime)
                            {
                                if (autoLoadSpotLevelCount-- == 0)
                                {
                                    UpdateEnds -= AutoLoadSpotLevel;
                                    float fadeDurationTmp = Settings.FadeDuration;
                                    if (Settings.WinToNextLevel && levelsInFolder.Count != 1)
                                    {
                                        Settings.FadeDuration = 0;
                                    }
                                    LoadSpotLevel(buttonSpot);
                                    Settings.FadeDuration = fadeDurationTmp;
                                }
                            };
                            UpdateEnds += AutoLoadSpotLevel;
                        }
                    }
                }
            }
        }
    }
}
