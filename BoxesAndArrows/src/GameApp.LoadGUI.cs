/*
 * Turns the decorative tiles that a level has just loaded into menu controls and wires each one to
 * its action. Before that, it either disposes the previous controls or, for an overlay, disables
 * them. A chain of scope objects (menu, sound, level, state, style, per-button) holds the state
 * that the handlers created here reach later. The method reads the slot's progress file, parses
 * the level's GUI lines, builds a Slider or Button for each matching tile, and then sets up text
 * displays, spot states, sounds and the Escape handler. LoadOver loads another level as an overlay
 * while keeping the shown level unchanged, and AutoloadedOnce searches the autoload-once records.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
	public partial class GameApp : Game
	{
		/// <summary>
		/// Builds the GUI of the level just loaded: every decoration of it that a <see cref="ButtonFunctions" /> name
		/// or a level names becomes a control, styled by the level's GUI lines (the lines after its GameMode line).
		/// An additive level lies over the GUI beneath it until Escape closes it.
		/// </summary>
		private void LoadGUI(int tileCount, string thisLevel)
		{
			// An overlay load is signalled by a non-empty LoadAdditiveTo. This flag decides
			// whether the controls beneath are disabled and kept, or disposed.
			bool additive = !string.IsNullOrEmpty(LoadAdditiveTo);
			// keepEscapePressed saves the current Escape handler so that the overlay's own Escape
			// can restore it. previousControlsCount marks where this GUI's controls begin in
			// controls.
			MenuScope menuScope = new MenuScope { game = this, label = additive ? LoadAdditiveTo : thisLevel, keepEscapePressed = EscapePressed, previousControlsCount = controls.Count, disabled = new List<Sprite>() };
			// restoreSounds starts with a single null entry for the music; when closing an
			// overlay, a null there falls back to the first sound currently playing.
			SoundScope soundScope = new SoundScope { menu = menuScope, restoreSounds = new List<string> { null }, showMessages = new List<string>(), MoveDescription = new GroupsDescription.MoveDescription() };
			// Every sound list built below is finally handed to HandleSounds, which starts out as
			// ChangeSounds.
			soundScope.HandleSounds = soundScope.ChangeSounds;
			// Entry 0 of nextSounds is the music and later entries are ambient loops.
			// textDisplayRanks groups text tiles by their rank.
			LevelScope levelScope = new LevelScope { nextSounds = new List<string>(), groups = new List<GroupsDescription.Group>(), textDisplayRanks = new Dictionary<int, List<DecorativeTile>>() };
			StateScope stateScope = new StateScope();
			// Each style setting has six slots. Only slot 0 of textColor and textScale has a
			// default (white, unit scale); controls take their font, colour and text scale from
			// slot 0, and sound slots 0 to 2 are the fallbacks for button sounds.
			ControlStyleScope style = new ControlStyleScope
			{
				stateScope = stateScope,
				levelScope = levelScope,
				soundScope = soundScope,
				menu = menuScope,
				font = new SpriteFont[6],
				textColor = new Color?[] { Color.White, null, null, null, null, null },
				textScale = new Vector2?[] { Vector2.One, null, null, null, null, null },
				particle = new string[6][],
				sound = new string[6],
				addedDecorativeTilesFiles = new Dictionary<string, KeyValuePair<List<int>, List<DecorativeTile>>>(),
				slots = new List<KeyValuePair<float, int>>()
			};
			// Every particle slot starts as an empty array rather than null.
			for (int i = 0; i < style.particle.Length; i++)
				style.particle[i] = new string[0];
			style.ApplyHandleButtonStates = style.ApplyButtonStates;
			// Speed for the i-th speed button: i is clamped to the last configured speed, and 1 is
			// used when no speeds are configured. For example, with speeds {1, 2, 4}, button 5
			// gets 4.
			style.GetSpeedButtonSpeed = i => Settings.Speeds.Count > 0 ? Settings.Speeds[Math.Min(i, Settings.Speeds.Count - 1)] : 1f;

			#region The GUI beneath
			if (additive)
			{
				// Only controls that are enabled right now are disabled and remembered, so closing
				// the overlay re-enables exactly those and leaves the already disabled ones off.
				foreach (Sprite control in controls)
					if (control.Enabled)
					{
						control.Enabled = false;
						menuScope.disabled.Add(control);
					}
				// Counts the overlays that are currently stacked; closing an overlay and loading a
				// frame both decrement it again.
				LoadAdditiveCount++;
			}
			else
			{
				// A full load disposes every old control and clears every reference to the special
				// buttons, so the handlers wired below start from an empty state.
				while (controls.Count > 0)
				{
					controls[0].Dispose();
					controls.RemoveAt(0);
				}
				generics.Clear();
				speedButtons.Clear();
				buttonStates.Clear();
				start = menu = restart = exit_level = set_joker = solve = viewReplay = replayBack = replayBackFull = replayForward = replayForwardFull = null;
				speed = null;
				LoadAdditiveCount = 0;
				Input.Enabled = true;
			}
			// On an overlay, every current sound is carried over. On a full load, only the first
			// sound enumerated (taken as the music) is kept, and the configured ambient defaults
			// are appended after it.
			foreach (KeyValuePair<string, SoundEffectInstance> sound in currentSounds)
				if (additive || levelScope.nextSounds.Count == 0) // the music goes on, the ambient loops are the level's own
					levelScope.nextSounds.Add(sound.Key);
			if (!additive)
				levelScope.nextSounds.AddRange(Settings.AmbientDefaults);
			#endregion

			#region Progress
			// Progress lines have the form "name states". From an [AutoloadOnce] line onward,
			// every line (blank ones included) goes to autoloadOnces instead. A missing file
			// leaves all of these empty.
			Dictionary<string, ulong> progress = new Dictionary<string, ulong>();
			List<string> progressLines = new List<string>(), autoloadOnces = new List<string>();
			using (Stream stream = OpenStorageStream(Slot + Progress, FileMode.Open))
				if (stream != null)
					using (StreamReader reader = new StreamReader(stream))
					{
						string line;
						ulong states;
						while ((line = reader.ReadLine()) != null)
							if (line == "[AutoloadOnce]" || autoloadOnces.Count > 0)
								autoloadOnces.Add(line);
							else if (!string.IsNullOrEmpty(line))
							{
								progressLines.Add(line);
								// Only two-word lines whose second word parses as a ulong enter
								// progress, but every non-empty line is kept in progressLines so
								// that a rewrite preserves it.
								if (line.Split().Length == 2 && ulong.TryParse(line.Split()[1], out states))
									progress[line.Split()[0]] = states;
							}
					}
			// 3 bits a level, the first level lowest; LockedLevelState reads; a state never falls
			stateScope.ChangeState = (states, index, state) => state == LockedLevelState ? (states >> 3 * index) & 7 : states & ~(7ul << 3 * index) | (ulong)Math.Max((int)state, (int)((states >> 3 * index) & 7)) << 3 * index;
			// Returns false if the path is already recorded. Otherwise it appends "path NNNN" (for
			// example, number 7 becomes 0007), adding the [AutoloadOnce] header first if needed,
			// and rewrites the whole progress file: progress lines, a blank line, then the
			// autoload records.
			stateScope.CheckAutoloadOnce = (autoload, number) =>
			{
				// "X.lvl" and "X" are recorded as the same path, "X".
				string path = autoload.EndsWith(".lvl") ? autoload.Substring(0, autoload.Length - ".lvl".Length) : autoload;
				if (AutoloadedOnce(autoloadOnces, path))
					return false;
				if (autoloadOnces.Count == 0)
					autoloadOnces.Add("[AutoloadOnce]");
				autoloadOnces.Add(path + " " + number.ToString("D4"));
				// FileMode.Create truncates the file, so the write must contain every line again,
				// not only the new record.
				using (StreamWriter writer = new StreamWriter(OpenStorageStream(Slot + Progress, FileMode.Create)))
					writer.Write(string.Join("\r\n", progressLines) + "\r\n\r\n" + string.Join("\r\n", autoloadOnces) + "\r\n");
				return true;
			};
			#endregion

			#region GUI lines
			// Spot lines are keyed by their second word, the spot name; a later line with the same
			// name replaces an earlier one.
			Dictionary<string, string[]> spotLines = new Dictionary<string, string[]>();
			List<string[]> texts = new List<string[]>(), frames = new List<string[]>();
			string link = null, textTemplate = null, autoload = null;
			string[] tutorial = null;
			// The default control styles from settings are parsed before any of the level's own
			// lines.
			foreach (string control in Settings.ControlDefaults)
				style.ParseControlState(control.Split());
			// A level with no data yields no lines, so only the defaults and the sounds carried
			// over apply.
			byte[] levelData = ContentLoad<byte[]>(thisLevel);
			// The GameMode line and every line before it describe the map; only the lines after it
			// are GUI lines.
			bool guiLines = false;
			foreach (string line in levelData != null ? Encoding.UTF8.GetString(levelData).Split('\r', '\n') : new string[0])
			{
				string[] word = line.Trim().Split();
				if (!guiLines)
					guiLines = word[0] == "GameMode";
				else if (!style.ParseControlState(word))
				{
					style.line = line;
					// Music replaces entry 0. The name is the rest of the trimmed line after the
					// keyword, so it may contain spaces.
					if (word[0] == "Music" && word.Length > 1)
						levelScope.nextSounds[0] = line.Trim().Substring("Music".Length).Trim();
					else if (word[0] == "Ambient")
						levelScope.nextSounds.Add(line.Trim().Substring("Ambient".Length).Trim());
					else if (word[0] == "Spot" && word.Length > 1)
						spotLines[word[1]] = word;
					else if (word[0] == "SingleLineText")
						style.gSingleLineText = true;
					else if (word[0] == "PassNoFade")
						style.passNoFade = true;
					else if (word[0] == "Link" && word.Length > 1)
						link = word[1];
					else if (word[0] == "Text" && word.Length > 2)
						texts.Add(word);
					else if (word[0] == "TextTemplate" && word.Length > 1)
						textTemplate = word[1];
					else if (word[0] == "Frame" && word.Length > 2)
						frames.Add(word);
					else if (word[0] == "Message" && word.Length > 1)
						soundScope.showMessages.Add(line.Trim());
					else if (word[0] == "Tutorial")
						tutorial = word;
					else if (word[0].StartsWith("AutoloadOnce") && word.Length > 1)
						autoload = line.Trim();
					else if (word[0] == "PostIntro") // the menu that the intro leads to
						postIntro = levels.IndexOf(thisLevel);
				}
			}
			#endregion

			#region Controls
			// Language codes are the first folder under Languages\ in both the local and the
			// parent content tree, without duplicates; for example, Languages\en\Menu.txt yields
			// en.
			List<string> languages = new List<string>();
			foreach (string prefix in new[] { "", "..\\" })
				foreach (string file in GetFiles(prefix + "Languages\\", null))
				{
					string code = file.Substring(file.IndexOf("Languages\\") + "Languages\\".Length).Split('\\')[0];
					if (!languages.Contains(code))
						languages.Add(code);
				}
			// The control half stays null until a LanguageDisplay tile is built below.
			style.languages = new KeyValuePair<ReadOnlyCollection<string>, Control>(languages.AsReadOnly(), null);
			// Decorative tiles at index tileCount and beyond are the ones added by this load; the
			// earlier ones already existed.
			List<DecorativeTile> templates = new List<DecorativeTile>();
			for (int i = tileCount; i < DecorativeTile.DecorativeTiles.Count; i++)
				templates.Add(DecorativeTile.DecorativeTiles[i]);
			// decorations and music shown with the texts of some ranks
			foreach (string[] frame in frames)
			{
				// The tiles that LoadOver creates for this frame are the ones appended after this
				// count.
				int frameTiles = DecorativeTile.DecorativeTiles.Count;
				Action<Button> escapePressed = EscapePressed;
				// Loading the frame runs the overlay path (which replaces EscapePressed and
				// increments LoadAdditiveCount, as the additive branch here does). Both are
				// restored so the frame is not counted as an open overlay.
				if (LoadOver(frame[1]))
				{
					EscapePressed = escapePressed;
					LoadAdditiveCount--;
					// The words after the file name are the text ranks the frame belongs to; a
					// word that is not an integer throws.
					List<int> ranks = new List<int>();
					for (int i = 2; i < frame.Length; i++)
						ranks.Add(int.Parse(frame[i]));
					List<DecorativeTile> tiles = new List<DecorativeTile>();
					for (int i = frameTiles; i < DecorativeTile.DecorativeTiles.Count; i++)
						tiles.Add(DecorativeTile.DecorativeTiles[i]);
					style.addedDecorativeTilesFiles[frame[1]] = new KeyValuePair<List<int>, List<DecorativeTile>>(ranks, tiles);
				}
			}
			SkipChooseSlotIconScope skip = null; // the icon choice is skipped once for all its icons
			foreach (DecorativeTile template in templates)
			{
				string name = PathGetFileName(template.Name), load = null;
				if (name == textTemplate)
				{
					style.textDisplayDecorativeTileTemplate = template;
					template.Visible = false;
				}
				int number = -1;
				// A trailing "_<integer>" is split off into number, so ChooseSlot_2 gives
				// ChooseSlot and 2. Without an underscore, number stays -1. If the suffix is not
				// an integer, TryParse leaves number at 0 and the name whole.
				if (name.LastIndexOf('_') != -1 && int.TryParse(name.Substring(name.LastIndexOf('_') + 1), out number))
					name = name.Substring(0, name.LastIndexOf('_'));
				ButtonFunctions function;
				// Enum.TryParse also accepts numeric strings and values outside the enum, so
				// IsDefined is checked as well. Anything else becomes -1, meaning no function.
				if (!Enum.TryParse(name, out function) || !Enum.IsDefined(typeof(ButtonFunctions), function))
					function = (ButtonFunctions)(-1);
				// A tile without a function becomes a level button if a level file equals its path
				// plus .lvl, or lies in a folder at its path (a spot). A leading ..\ on the level
				// path is ignored in this comparison.
				if (function == (ButtonFunctions)(-1))
					foreach (string target in levels)
					{
						string lvl = target.StartsWith("..\\") ? target.Substring("..\\".Length) : target;
						if (lvl == template.Name + ".lvl" || lvl.StartsWith(template.Name + "\\"))
							load = template.Name + ".lvl";
					}
				// Tiles that are neither a function nor a level stay as plain decorations.
				if (function == (ButtonFunctions)(-1) && load == null)
					continue;

				TextureSections texture = ContentLoad<TextureSections>(template.Name);
				Control control;
				// && binds tighter than ||, so the three volume functions always get a Slider,
				// while Speed gets one only when a _Handle texture exists.
				if (function == ButtonFunctions.SoundsVolume || function == ButtonFunctions.MusicVolume || function == ButtonFunctions.AmbientVolume || function == ButtonFunctions.Speed && ContentLoad<TextureSections>(template.Name + "_Handle") != null)
					control = new Slider(texture ?? Sprite.EmptyTexture, ContentLoad<TextureSections>(template.Name + "_Disabled"), ContentLoad<TextureSections>(template.Name + "_Handle"));
				else
					control = new Button(texture ?? Sprite.EmptyTexture, ContentLoad<TextureSections>(template.Name + "_Disabled"), ContentLoad<TextureSections>(template.Name + "_Over"), ContentLoad<TextureSections>(template.Name + "_Push"),
						ContentLoad<SoundEffect>(template.Name + "_Overed") ?? ContentLoad<SoundEffect>(style.sound[1] ?? ""), ContentLoad<SoundEffect>(template.Name + "_Unover"),
						ContentLoad<SoundEffect>(template.Name + "_Pushed") ?? ContentLoad<SoundEffect>(style.sound[2] ?? ""), ContentLoad<SoundEffect>(template.Name + "_Unpush") ?? ContentLoad<SoundEffect>(style.sound[0] ?? ""),
						ContentLoad<SoundEffect>(template.Name + "_Action"));
				// The control takes over the template's placement and the slot-0 text style. The
				// template is then disposed, which removes it from DecorativeTiles.
				control.Layer = template.Layer;
				control.Position = template.Position;
				control.Rotation = template.Rotation;
				control.Font = style.font[0];
				control.TextColor = style.textColor[0].Value;
				control.TextScale = style.textScale[0].Value;
				template.Dispose();

				LevelButtonScope scope = new LevelButtonScope { style = style, stateScope = stateScope, levelScope = levelScope, soundScope = soundScope, menu = menuScope, control = control, fromTemplate = texture != null, load = load };
				scope.LoadLevel = scope.LoadGroupedSpotLevel;
				// The default label is the level's file name for a level button, or the tile's
				// file name otherwise. LevelName, SpotName and SpotNumber replace it with current
				// values.
				string text = load != null ? PathGetFileNameWithoutExtension(load) : PathGetFileName(template.Name);
				if (function == ButtonFunctions.LevelName && load == null)
					text = PathGetFileNameWithoutExtension(LoadAdditiveTo ?? level);
				else if (function == ButtonFunctions.SpotName && load == null)
					text = PathGetFileName(GroupsDescription.LastLoadedSpot);
				else if (function == ButtonFunctions.SpotNumber && load == null)
				{
					// Counts the levels in the current level's folder whose paths sort ordinally
					// at or before it, giving a 1-based position. For example, with A, B and C in
					// one folder and C current, the count is 3.
					string current = LoadAdditiveTo ?? level;
					int spotNumber = 0;
					foreach (string target in levels)
						if (PathGetDirectoryName(target) == PathGetDirectoryName(current) && string.CompareOrdinal(target, current) <= 0)
							spotNumber++;
					text = spotNumber.ToString(CultureInfo.InvariantCulture);
				}
				TranslationScope translation = new TranslationScope { levelButtonScope = scope, style = style, stateScope = stateScope, levelScope = levelScope, soundScope = soundScope, menu = menuScope, textToTranslate = text, controlToTranslate = control, initialTextScale = new Vector2(float.NaN) };
				// Underscores become spaces after translation. Translate runs now and again on
				// every language change, and OnDisposed is hooked to the control's disposal.
				translation.translatedText = control.Text = Localization.Translate(text).Replace('_', ' ');
				translation.UpdateTranslation = translation.Translate;
				translation.Translate();
				Localization.LanguageChanged += translation.UpdateTranslation;
				control.Disposed += translation.OnDisposed;
				// Styles the control; the particle names returned are stored only for Generic
				// buttons.
				string[][] particles = style.ApplyHandleButtonStates(control);
				controls.Add(control);

				Button button = control as Button;
				ButtonFunctionScope functionScope = new ButtonFunctionScope { levelButtonScope = scope, style = style, stateScope = stateScope, levelScope = levelScope, soundScope = soundScope, menu = menuScope, buttonFunction = function, loadAdditiveTo = LoadAdditiveTo };
				// A level tile has function -1 and so is always a Button. The words of its spot
				// line after the name come in pairs: Group overrides the group taken from the name
				// suffix, and BonusLevels sets how many of the spot's levels are extras.
				if (load != null)
				{
					string[] spot;
					spotLines.TryGetValue(PathGetFileName(template.Name), out spot);
					for (int i = 2; spot != null && i + 1 < spot.Length; i += 2)
						if (spot[i] == "Group")
							number = int.Parse(spot[i + 1]);
						else if (spot[i] == "BonusLevels")
							scope.bonusLevels = int.Parse(spot[i + 1]);
					button.Push += scope.LoadLevel;
					// Only a folder of levels (not a level file itself) joins a group. Groups are
					// created up to its index, and a negative number maps to group 0.
					if (!levels.Contains(load) && !levels.Contains("..\\" + load))
					{
						while (levelScope.groups.Count <= Math.Max(0, number))
							levelScope.groups.Add(new GroupsDescription.Group(thisLevel));
						GroupsDescription.Group.Spot groupSpot = new GroupsDescription.Group.Spot(template.Name, scope.bonusLevels, button, scope.LoadLevel);
						// Gets the spot's packed level states, or 0 when the progress file has no
						// line for it.
						progress.TryGetValue(load.Substring(0, load.Length - ".lvl".Length), out groupSpot.LevelsStates);
						levelScope.groups[Math.Max(0, number)].Spots.Add(groupSpot);
					}
					// Level buttons never take part in the function switch below.
					continue;
				}
				switch (function)
				{
				case ButtonFunctions.Start:
					// For each kind, only the first button is remembered in its field; later
					// buttons of that kind still get the handler.
					if (start == null)
						start = button;
					button.Push += Start;
					break;
				case ButtonFunctions.Menu:
					if (menu == null)
						menu = button;
					string pauseGUI;
					// Inside an overlay other than the pause GUI itself, Menu opens the pause GUI;
					// otherwise it goes to the main menu. The setting may name the level with or
					// without .lvl.
					if (additive && Settings.Assignments.TryGetValue("PauseGUI", out pauseGUI) && thisLevel != pauseGUI && thisLevel != pauseGUI + ".lvl")
						button.Push += ShowPauseGUI;
					else
						button.Push += MainMenu;
					break;
				case ButtonFunctions.Exit:
					style.exitButton = button;
					button.Push += MainMenu;
					break;
				case ButtonFunctions.Exit_Level:
					if (exit_level == null)
						exit_level = button;
					button.Push += MainMenu;
					break;
				case ButtonFunctions.Restart:
					if (restart == null)
						restart = button;
					button.Push += which =>
					{
						restarting = true;
						// An offset of 0 reloads the same level, with restarting set first.
						ChangeLevel(0);
					};
					break;
				case ButtonFunctions.Solve:
				case ButtonFunctions.SolveEnd:
					if (function == ButtonFunctions.Solve && solve == null)
						solve = button;
					// Solve and replay buttons are shown only when solveSteps is not -1.
					button.Visible = solveSteps != -1;
					button.Push += functionScope.Solve;
					break;
				case ButtonFunctions.ViewReplay:
					if (viewReplay == null)
						viewReplay = button;
					button.Visible = solveSteps != -1;
					button.Push += which =>
					{
						LoadMode = LoadModes.ViewReplay;
						ChangeLevel(0);
					};
					break;
				case ButtonFunctions.ReplayBack:
				case ButtonFunctions.ReplayBackFull:
					if (function == ButtonFunctions.ReplayBack ? replayBack == null : replayBackFull == null)
						if (function == ButtonFunctions.ReplayBack)
							replayBack = button;
						else
							replayBackFull = button;
					// The same handler serves both kinds; a full step back is taken only when the
					// pushed button is the one stored in replayBackFull.
					button.Push += which => ReplayStepBack(which == replayBackFull);
					break;
				case ButtonFunctions.ReplayForward:
				case ButtonFunctions.ReplayForwardFull:
					if (function == ButtonFunctions.ReplayForward ? replayForward == null : replayForwardFull == null)
						if (function == ButtonFunctions.ReplayForward)
							replayForward = button;
						else
							replayForwardFull = button;
					button.Push += which => ReplayStepForward(which == replayForwardFull);
					break;
				case ButtonFunctions.Set_Joker:
					if (set_joker == null)
						set_joker = button;
					// Visible only when jokers are allowed and some remain. Writing _result
					// directly marks the level as won without going through the Result setter and
					// its end-of-level overlay; steps is then -1.
					button.Visible = jokerAvailable && jokers > 0;
					button.Push += which =>
					{
						steps = -1;
						_result = Results.Won;
						MainMenu(null);
					};
					break;
				case ButtonFunctions.Speed:
					if (control is Slider)
					{
						if (speed == null)
							speed = (Slider)control;
						((Slider)control).Value = SimulationStepsPerSecond / 10;
						((Slider)control).ValueChanged += ChangeSpeed;
					}
					else
					{
						// A speed button's index is its creation order, which selects its speed.
						// The button whose speed matches the current rate within 0.001 shows its
						// _Active texture, if one exists.
						speedButtons.Add(button);
						button.Push += style.SelectSpeedButton;
						control.Disposed += scope.RemoveSpeedButton;
						if (Math.Abs(style.GetSpeedButtonSpeed(speedButtons.Count - 1) - SimulationStepsPerSecond) < 0.001f && texture != null)
							button.Texture = ContentLoad<TextureSections>(texture.Name + "_Active") ?? texture;
					}
					break;
				case ButtonFunctions.SoundsVolume:
					((Slider)control).Value = SoundsVolume;
					((Slider)control).ValueChanged += slider => SoundsVolume = slider.Value;
					break;
				case ButtonFunctions.MusicVolume:
					((Slider)control).Value = MusicVolume;
					((Slider)control).ValueChanged += slider => MusicVolume = slider.Value;
					break;
				case ButtonFunctions.AmbientVolume:
					((Slider)control).Value = AmbientVolume;
					((Slider)control).ValueChanged += slider => AmbientVolume = slider.Value;
					break;
				case ButtonFunctions.StepsDisplay:
					StepsDisplayScope stepsDisplay = new StepsDisplayScope { functionScope = functionScope, levelButtonScope = scope, style = style, stateScope = stateScope, levelScope = levelScope, soundScope = soundScope, menu = menuScope, stepsDisplay = "StepsDisplay" };
					stepsDisplay.UpdateStepsDisplay = stepsDisplay.Update;
					// Redrawn after every draw; OnDisposed is hooked to the control's disposal.
					DrawEnds += stepsDisplay.UpdateStepsDisplay;
					control.Disposed += stepsDisplay.OnDisposed;
					break;
				case ButtonFunctions.Generic:
					generics[button] = particles;
					break;
				case ButtonFunctions.ChooseSlot:
					// The slot folder is SlotN\ from the name suffix; a negative or missing number
					// gives Slot0\.
					ChooseSlotScope chooseSlot = new ChooseSlotScope { functionScope = functionScope, levelButtonScope = scope, style = style, stateScope = stateScope, levelScope = levelScope, soundScope = soundScope, menu = menuScope, slot = "Slot" + Math.Max(0, number) + "\\", continuation = -1 };
					button.Push += chooseSlot.ChooseSlot;
					break;
				case ButtonFunctions.ChooseSlotIcon:
					ChooseSlotIconScope chooseSlotIcon = new ChooseSlotIconScope { functionScope = functionScope, levelButtonScope = scope, style = style, stateScope = stateScope, levelScope = levelScope, soundScope = soundScope, menu = menuScope, icon = Math.Max(0, number).ToString(CultureInfo.InvariantCulture) };
					button.Push += chooseSlotIcon.ChooseSlotIcon;
					// If the slot already has an Icon file, a single skip scope is created, for
					// the first ChooseSlotIcon button only, with its count at 2, and it runs after
					// every update.
					using (Stream icon = OpenStorageStream(Slot + "Icon", FileMode.Open))
						if (icon != null && skip == null)
						{
							skip = new SkipChooseSlotIconScope { chooseSlotIcon = chooseSlotIcon, functionScope = functionScope, levelButtonScope = scope, style = style, stateScope = stateScope, levelScope = levelScope, soundScope = soundScope, menu = menuScope, skipChooseSlotIconCount = 2 };
							skip.SkipChooseSlotIcon = skip.Update;
							UpdateEnds += skip.SkipChooseSlotIcon;
						}
					break;
				case ButtonFunctions.LanguageBack:
				case ButtonFunctions.LanguageForward:
					LanguageScope language = new LanguageScope { functionScope = functionScope, levelButtonScope = scope, style = style, stateScope = stateScope, levelScope = levelScope, soundScope = soundScope, menu = menuScope, direction = function == ButtonFunctions.LanguageBack ? -1 : 1 };
					button.Push += language.ChangeLanguage;
					break;
				case ButtonFunctions.LanguageDisplay:
					style.languages = new KeyValuePair<ReadOnlyCollection<string>, Control>(style.languages.Key, control);
					// Uses the texture for the current language if present, then the generic
					// Language texture, then the current one; the label is translated again
					// afterwards.
					control.Texture = ContentLoad<TextureSections>(Language + "Language") ?? ContentLoad<TextureSections>("Language") ?? control.Texture;
					translation.Translate();
					break;
				case ButtonFunctions.ToggleFullScreen:
					ToggleFullScreenScope toggleFullScreen = new ToggleFullScreenScope { functionScope = functionScope, levelButtonScope = scope, style = style, stateScope = stateScope, levelScope = levelScope, soundScope = soundScope, menu = menuScope, toggleFullScreen = button, states = new[] { "_FullScreen", "_Windowed", template.Name } };
					// The starting texture is chosen by the current mode (_FullScreen or
					// _Windowed); the third entry holds the base name.
					button.Texture = ContentLoad<TextureSections>(template.Name + toggleFullScreen.states[GraphicsDeviceManager.IsFullScreen ? 0 : 1]) ?? button.Texture;
					button.Push += toggleFullScreen_Click(toggleFullScreen.toggleFullScreen, toggleFullScreen.states);
					break;
				case ButtonFunctions.Link:
					LinkScope linkScope = new LinkScope { functionScope = functionScope, levelButtonScope = scope, style = style, stateScope = stateScope, levelScope = levelScope, soundScope = soundScope, menu = menuScope, link = link };
					button.Push += linkScope.OpenLink;
					break;
				case ButtonFunctions.ShowAutoloadOnce:
					ShowAutoloadOnceScope showAutoloadOnce = new ShowAutoloadOnceScope { functionScope = functionScope, levelButtonScope = scope, style = style, stateScope = stateScope, levelScope = levelScope, soundScope = soundScope, menu = menuScope, loadLevel = autoload != null ? autoload.Split()[1] + ".lvl" : null };
					// Shown only when the level has an AutoloadOnce target and that target is
					// already recorded.
					button.Visible = showAutoloadOnce.loadLevel != null && AutoloadedOnce(autoloadOnces, showAutoloadOnce.loadLevel);
					button.Push += showAutoloadOnce.ShowAutoloadOnce;
					break;
				case ButtonFunctions.Inbox:
				case ButtonFunctions.MoreApps:
					// Inbox and MoreApps buttons are built but always hidden.
					control.Visible = false;
					break;
				}
			}
			#endregion

			#region Texts
			// Text lines have the form "Text tile rank [level]" and are ordered by their integer
			// rank; a rank that is not an integer throws.
			texts.Sort((lhs, rhs) => int.Parse(lhs[2]).CompareTo(int.Parse(rhs[2])));
			List<float> border = new List<float>();
			// One value sets left and top alike, two set left and top, and four set all sides;
			// with fewer than four, right-bottom equals left-top. For example, "5" gives (5,5) for
			// both corners, and "10 20" gives (10,20) for both.
			foreach (string value in string.Join(" ", Settings.TextBorderLeftTopRightBottomOrAll).Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
				border.Add(float.Parse(value, CultureInfo.InvariantCulture));
			Vector2 leftTop = border.Count > 0 ? new Vector2(border[0], border[Math.Min(1, border.Count - 1)]) : Vector2.Zero;
			Vector2 rightBottom = border.Count > 3 ? new Vector2(border[2], border[3]) : leftTop;
			// A Text line pairs with every template of that file name that still exists; templates
			// that were turned into controls were disposed above and fail the Contains check.
			foreach (string[] text in texts)
				foreach (DecorativeTile tile in templates)
					if (PathGetFileName(tile.Name) == text[1] && DecorativeTile.DecorativeTiles.Contains(tile))
					{
						TextDisplayScope display = new TextDisplayScope { menu = menuScope, soundScope = soundScope, levelScope = levelScope, stateScope = stateScope, style = style, decorativeTile = tile, textPlacementWidthHeight = tile, rank = int.Parse(text[2]), leftTopBorder = leftTop, _font = style.font[0] ?? Sprite.DefaultFont, _textColor = style.textColor[0].Value, _textScale = style.textScale[0].Value, currentLine = 1 };
						// The optional fourth word names a level that this display's scope can
						// load.
						display.levelButtonScope = new LevelButtonScope { style = style, stateScope = stateScope, levelScope = levelScope, soundScope = soundScope, menu = menuScope, load = text.Length > 3 ? text[3] + ".lvl" : null };
						display.levelButtonScope.LoadLevel = display.levelButtonScope.LoadGroupedSpotLevel;
						display.pages = MultilineTextDisplay.GetPages(display._font, display._textScale, tile.Name, tile, leftTop, rightBottom);
						// A tile whose text gives no pages gets no display and no rank.
						if (display.pages == null || display.pages.Count == 0)
							continue;
						if (!levelScope.textDisplayRanks.ContainsKey(display.rank))
							levelScope.textDisplayRanks[display.rank] = new List<DecorativeTile>();
						levelScope.textDisplayRanks[display.rank].Add(tile);
						// Disposing the tile only sets detach; ShowText stays hooked to DrawEnds.
						tile.Disposed += (sender, e) => display.detach = true;
						display.ShowText = display.Update;
						DrawEnds += display.ShowText;
					}
			// Since texts were sorted, ranks are added in ascending order, and the first key
			// enumerated becomes the current rank.
			foreach (int rank in levelScope.textDisplayRanks.Keys)
			{
				levelScope.currentTextDisplayRank = rank;
				break;
			}
			#endregion

			#region Spots
			foreach (GroupsDescription.Group group in levelScope.groups)
			{
				group.Spots.Sort(CompareSpots);
				// A value equal to the spot count means that no unsolved spot has been found yet.
				group.FirstUnsolvedSpot = group.Spots.Count;
				for (int s = 0; s < group.Spots.Count; s++)
				{
					GroupsDescription.Group.Spot spot = group.Spots[s];
					spot.State = GroupsDescription.LevelState.Mastered;
					// count is the number of level files in the spot's folder. The first count
					// minus BonusLevels of them determine the spot's state, as the minimum of
					// Mastered and their 3-bit states. For example, packed states 29 (binary 011
					// 101) give 5 for level 0 and 3 for level 1, so the state is min(Mastered, 3).
					int count = 0;
					foreach (string target in levels)
						if ((target.StartsWith("..\\") ? target.Substring("..\\".Length) : target).StartsWith(spot.Name + "\\"))
							count++;
					for (int i = 0; i < count - spot.BonusLevels; i++)
						spot.State = (GroupsDescription.LevelState)Math.Min((int)spot.State, (int)stateScope.ChangeState(spot.LevelsStates, i, LockedLevelState));
					// Indexing throws if the button has no buttonStates entry. ModeState shares
					// that array, so writing element 0 changes the state the button shows.
					spot.ModeState = buttonStates[spot.Button];
					// Spots after the first unsolved one show as locked; that spot and every spot
					// before it show their own state.
					spot.ModeState[0] = s > group.FirstUnsolvedSpot ? LockedLevelState : spot.State;
					// A state below JokerSet counts as unsolved; only the first such spot is
					// recorded.
					if (spot.State < GroupsDescription.LevelState.JokerSet && group.FirstUnsolvedSpot == group.Spots.Count)
						group.FirstUnsolvedSpot = s;
				}
			}
			#endregion

			soundScope.HandleSounds(levelScope.nextSounds);
			// The sound list is kept per level, under this level's name.
			soundsByLevel[thisLevel] = levelScope.nextSounds;

			// The target loads after drawing, only if the progress file has no record of it yet.
			if (autoload != null && !AutoloadedOnce(autoloadOnces, autoload.Split()[1]))
			{
				autoloadOnce = autoload;
				DrawEnds += LoadAutoloadOnce(stateScope.CheckAutoloadOnce, menuScope.label);
			}
			if (tutorial != null)
			{
				TutorialScope tutorialScope = new TutorialScope { style = style, stateScope = stateScope, levelScope = levelScope, soundScope = soundScope, menu = menuScope, tutorialSettings = tutorial, _font = style.font[0] ?? Sprite.DefaultFont, _textColor = style.textColor[0].Value, _textScale = style.textScale[0].Value };
				tutorialScope.Tutorial = tutorialScope.RunTutorial;
				DrawEnds += tutorialScope.Tutorial;
			}

			#region Escape
			// On a full load, Escape opens the pause GUI when the game is interactive and a pause
			// GUI is configured. Otherwise it goes to the main menu for levels after the
			// post-intro one that have no text displays, and in all other cases it does nothing.
			if (!additive)
				EscapePressed = GameMode != GameModes.NonInteractive && Settings.Assignments.ContainsKey("PauseGUI") ? ShowPauseGUI : levels.IndexOf(thisLevel) > Math.Max(0, postIntro) && levelScope.textDisplayRanks.Count == 0 ? (Action<Button>)MainMenu : null;
			else
				EscapePressed = which =>
				{
					// Closing an overlay disposes, newest first, the controls added since it
					// opened and every decorative tile from tileCount onward. It then re-enables
					// what it disabled and restores the Escape handler saved when it opened.
					for (int i = controls.Count - 1; i >= menuScope.previousControlsCount; i--)
					{
						controls[i].Dispose();
						controls.RemoveAt(i);
					}
					generics.Clear(); // the generic buttons went with their GUI; a new GUI hands its own out in order
					for (int i = DecorativeTile.DecorativeTiles.Count - 1; i >= tileCount; i--)
						DecorativeTile.DecorativeTiles[i].Dispose();
					foreach (Sprite control in menuScope.disabled)
						control.Enabled = true;
					EscapePressed = menuScope.keepEscapePressed;
					// When the last overlay closes and unPause is set, the simulation, the
					// animation speed and the sounds all resume.
					if (--LoadAdditiveCount <= 0 && unPause)
					{
						unPause = false;
						Simulating = true;
						SetAnimationSpeed(SimulationStepsPerSecond);
						AudibleSortedSpriteBatch.Sounds.Pause = false;
					}
					// The sounds beneath are the saved music entry (or the current first sound if
					// none was saved), followed by the current sounds that are not in
					// restoreSounds.
					List<string> beneath = new List<string>();
					foreach (KeyValuePair<string, SoundEffectInstance> sound in currentSounds)
						if (beneath.Count == 0 || !soundScope.restoreSounds.Contains(sound.Key))
							beneath.Add(beneath.Count == 0 ? soundScope.restoreSounds[0] ?? sound.Key : sound.Key);
					soundScope.HandleSounds(beneath);
				};
			#endregion

			// the spot that was open before the level, open again over this GUI as a click opens it
			GroupsDescription.GroupAndSpot selected = GroupsDescription.SelectedGroupAndSpot;
			// Runs only on a full load and only while the stored indexes are still in range; the
			// selection is cleared before the click so it takes effect once.
			if (!additive && selected != null && selected.Group < levelScope.groups.Count && selected.Spot < levelScope.groups[selected.Group].Spots.Count)
			{
				GroupsDescription.SelectedGroupAndSpot = null;
				levelScope.groups[selected.Group].Spots[selected.Spot].ButtonAction(levelScope.groups[selected.Group].Spots[selected.Spot].Button);
			}

			if (soundScope.showMessages.Count > 0)
			{
				soundScope.messagesPresent = true;
				// Each message names a file that is loaded as an overlay; a successful load sets
				// endLevelGUI to 0 and returns true.
				Action nextMessage = NextMessage(soundScope, file =>
				{
					if (!LoadOver(file))
						return false;
					endLevelGUI = 0;
					return true;
				});
				Action<GameTime> showMessage = null;
				showMessage = gameTime => // over the level once it is loaded whole, its GUI included
				{
					// Unhooks itself first, so the first message starts on exactly one draw.
					DrawEnds -= showMessage;
					nextMessage();
				};
				DrawEnds += showMessage;
			}
		}

		/// <summary>
		/// Loads a level over the one shown (as an overlay); false if there is no such level.
		/// </summary>
		private bool LoadOver(string file)
		{
			// The file name is accepted with or without .lvl and is tried as given, then with ..\
			// in front. ChangeLevel takes the distance between the two entries in the level list.
			int current = levels.IndexOf(level), over = levels.IndexOf(file.EndsWith(".lvl") ? file : file + ".lvl");
			if (over == -1)
				over = levels.IndexOf("..\\" + (file.EndsWith(".lvl") ? file : file + ".lvl"));
			if (current == -1 || over == -1)
				return false;
			string shown = level, beneath = LoadAdditiveTo; // an additive GUI may load a frame over itself
			// While LoadAdditiveTo is set, the load goes down the overlay path. Afterwards the
			// previous LoadAdditiveTo and level are put back, so the shown level stays the one
			// beneath.
			LoadAdditiveTo = level;
			ChangeLevel(over - current);
			LoadAdditiveTo = beneath;
			level = shown;
			return true;
		}

		private static bool AutoloadedOnce(List<string> autoloadOnces, string autoload)
		{
			// A record matches when its first word equals the path, or equals the path with .lvl
			// removed; for example, the record "Menu\Intro 0003" matches both "Menu\Intro" and
			// "Menu\Intro.lvl".
			foreach (string line in autoloadOnces)
				if (line.Split()[0] == autoload || line.Split()[0] + ".lvl" == autoload)
					return true;
			return false;
		}
	}
}
