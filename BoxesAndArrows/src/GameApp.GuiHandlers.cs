#region Using Directives
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
#endregion

namespace Game
{
	public partial class GameApp : Game
	{
		private sealed partial class TextDisplayScope
		{
			/// <summary>
			/// Runs each frame for one text tile. It types characters at TextCharactersPerSecond,
			/// lets a click or a new key skip ahead, and pages through text and ranks. Once
			/// detached, it tears down and unsubscribes ShowText.
			/// </summary>
			public void Update(GameTime gameTime)
			{
				// currentTextDisplayRank is int.MaxValue once the last rank has finished. Outside
				// NonInteractive this block still runs every frame.
				if (levelScope.currentTextDisplayRank != int.MaxValue || menu.game.GameMode != GameModes.NonInteractive)
				{
					// Slot 0 is kept for the first sound of a level and starts as a single null
					// entry. Later sounds are appended once each.
					var sounds = new List<string>(new string[1]);
					foreach (var file in style.addedDecorativeTilesFiles)
					{
						bool visible = file.Value.Key.Contains(levelScope.currentTextDisplayRank);
						foreach (DecorativeTile tile in file.Value.Value)
						{
							if (tile.Visible != visible)
								tile.Visible = visible;
						}
						List<string> levelSounds;
						if (visible && menu.game.soundsByLevel.TryGetValue(file.Key, out levelSounds))
						{
							for (int i = 0; i < levelSounds.Count; i++)
							{
								if (string.IsNullOrEmpty(levelSounds[i]))
									continue;
								// Each visible file's first sound overwrites slot 0, so the last
								// visible file in enumeration order wins.
								if (i == 0)
								{
									sounds[0] = levelSounds[0];
								}
								else
								{
									bool known = false;
									for (int j = 1; j < sounds.Count; j++)
									{
										if (sounds[j] == levelSounds[i])
										{
											known = true;
											break;
										}
									}
									if (!known)
										sounds.Add(levelSounds[i]);
								}
							}
						}
					}
					// Sounds are only handed over when the rank changes, not every frame.
					if (menu.game.GameMode == GameModes.NonInteractive && lastTextDisplayRank != levelScope.currentTextDisplayRank)
						soundScope.HandleSounds(sounds);
					lastTextDisplayRank = levelScope.currentTextDisplayRank;
				}

				// After the final rank in NonInteractive mode, the tile of that rank keeps drawing
				// its text while a file for that rank still has tiles.
				if (levelScope.currentTextDisplayRank == int.MaxValue && menu.game.GameMode == GameModes.NonInteractive && rank == levelScope.finalTextDisplayRank)
				{
					foreach (var file in style.addedDecorativeTilesFiles)
					{
						if (file.Value.Key.Contains(levelScope.finalTextDisplayRank) && file.Value.Value.Count > 0)
						{
							MultilineTextDisplay.DrawText(_font, _textColor, _textScale, pages, textPlacementWidthHeight, leftTopBorder, currentPage, currentLine, currentCharacter);
							break;
						}
					}
				}

				if (detach || levelScope.detachAll)
				{
					// The shared prompt tile is dropped only on detachAll. A single detach hides
					// just this tile.
					if (levelScope.detachAll && levelScope.textDisplayDecorativeTile != null)
					{
						levelScope.textDisplayDecorativeTile.Dispose();
						levelScope.textDisplayDecorativeTile = null;
					}
					decorativeTile.Visible = false;
					if (levelScope.textLoop != null)
					{
						levelScope.textLoop.Dispose();
						levelScope.textLoop = null;
					}
					menu.game.DrawEnds -= ShowText;
					return;
				}

				if (menu.game.start != null && menu.game.start.Visible)
					SetMenuButtonsVisible(false);

				if (levelScope.currentTextDisplayRank == int.MaxValue)
					Input.Enabled = true;

				// Input is enabled only for these reads and disabled again, so it stays off while
				// text is shown.
				Input.Enabled = true;
				KeyboardState keyState = Input.Keyboard.GetState();
				MouseState mouseState = Input.Mouse.GetState();
				Input.Enabled = false;

				// The first Escape only marks checkedFirst. The next Update acts on it.
				if (checkedFirst != null && ReferenceEquals(checkedFirst, decorativeTile) && levelScope.textDisplayLoad == null)
				{
					if (menu.game.GameMode == GameModes.NonInteractive)
					{
						levelScope.textDisplayLoad = decorativeTile;
						ShowWonMainMenu();
					}
					else
					{
						Input.Enabled = true;
						levelScope.detachAll = true;
					}
				}

				// Edge-triggered: Escape must be up in the previous frame. Ignored while a load is
				// pending.
				if (keyState.IsKeyDown(Keys.Escape) && !lastKeyState.IsKeyDown(Keys.Escape) && levelScope.textDisplayLoad == null && menu.game.GameMode == GameModes.NonInteractive)
				{
					if (!string.IsNullOrEmpty(levelButtonScope.load))
					{
						levelButtonScope.LoadLevel(null);
						levelScope.textDisplayLoad = levelScope.loadSuccessful ? decorativeTile : null;
					}
					else if (checkedFirst == null)
					{
						checkedFirst = decorativeTile;
					}
				}

				// Only tiles of the current rank show. The others hide and stop here.
				if (rank != levelScope.currentTextDisplayRank)
				{
					decorativeTile.Visible = false;
					return;
				}

				decorativeTile.Visible = true;
				bool skip = false;
				if ((currentLine > 1 || currentCharacter > 1) && levelScope.textDisplayLoad == null)
				{
					if (mouseState.LeftButton == ButtonState.Released && lastMouseState.LeftButton == ButtonState.Pressed
						|| mouseState.MiddleButton == ButtonState.Released && lastMouseState.MiddleButton == ButtonState.Pressed
						|| mouseState.RightButton == ButtonState.Released && lastMouseState.RightButton == ButtonState.Pressed)
					{
						skip = true;
					}
					if (!skip)
					{
						foreach (Keys key in keyState.GetPressedKeys())
						{
							if (!lastKeyState.IsKeyDown(key) && key != Keys.Escape)
							{
								skip = true;
								break;
							}
						}
					}
				}

				// currentLine is 1-based. currentCharacter counts characters shown on that line.
				if (currentLine < pages[currentPage].Count || currentCharacter < pages[currentPage][currentLine - 1].Length)
				{
					// The typing loop sound stops while a load is pending. It starts after the
					// first character if a "TextLoopSound" assignment exists.
					if (levelScope.textDisplayLoad != null)
					{
						if (levelScope.textLoop != null)
						{
							levelScope.textLoop.Dispose();
							levelScope.textLoop = null;
						}
					}
					else
					{
						string loopSound = null;
						if (levelScope.textLoop == null && currentCharacter > 1 && menu.game.Settings.Assignments.TryGetValue("TextLoopSound", out loopSound))
							levelScope.textLoop = new DecorativeTile(loopSound);
					}

					if (skip)
					{
						// A skip reveals the whole current page.
						currentLine = pages[currentPage].Count;
						currentCharacter = pages[currentPage][currentLine - 1].Length;
					}
					else
					{
						if (levelScope.textDisplayDecorativeTile != null)
						{
							levelScope.textDisplayDecorativeTile.Dispose();
							levelScope.textDisplayDecorativeTile = null;
						}
						// Only whole characters are added and the remainder is dropped. At 30 per
						// second and 0.05 s elapsed: 1.5 gives 1 character, and the 0.5 is lost.
						secondsSinceCharacters += gameTime.ElapsedGameTime.TotalSeconds;
						if (secondsSinceCharacters >= 1f / menu.game.Settings.TextCharactersPerSecond)
						{
							currentCharacter += (int)(secondsSinceCharacters * menu.game.Settings.TextCharactersPerSecond);
							secondsSinceCharacters = 0d;
							// Going past the line end moves to the next line at character 0. On
							// the last line it clamps to the full line instead.
							if (pages[currentPage][currentLine - 1].Length < currentCharacter)
							{
								currentCharacter = 0;
								currentLine++;
								if (currentLine > pages[currentPage].Count)
								{
									currentLine--;
									currentCharacter = pages[currentPage][currentLine - 1].Length;
								}
							}
						}
					}
				}
				else
				{
					// The page is complete. This tile leaves its rank's list, and the rank ends
					// when the list is empty.
					levelScope.textDisplayRanks.TryGetValue(rank, out rankDecorativeTiles);
					rankDecorativeTiles.Remove(decorativeTile);
					if (rankDecorativeTiles.Count == 0)
					{
						if (levelScope.textLoop != null)
						{
							levelScope.textLoop.Dispose();
							levelScope.textLoop = null;
						}
						// The prompt tile is built from the template only once per wait. Typing
						// resumes and disposes it.
						if (levelScope.textDisplayDecorativeTile == null && style.textDisplayDecorativeTileTemplate != null)
						{
							levelScope.textDisplayDecorativeTile = new DecorativeTile(style.textDisplayDecorativeTileTemplate.Name);
							levelScope.textDisplayDecorativeTile.Layer = style.textDisplayDecorativeTileTemplate.Layer;
							levelScope.textDisplayDecorativeTile.Position = style.textDisplayDecorativeTileTemplate.Position;
							levelScope.textDisplayDecorativeTile.Rotation = style.textDisplayDecorativeTileTemplate.Rotation;
						}
						if (skip)
						{
							if (pages.Count > currentPage + 1)
							{
								// Re-added so the rank's list is not empty while the next page
								// types.
								rankDecorativeTiles.Add(decorativeTile);
								currentPage++;
								currentLine = 1;
								currentCharacter = 0;
							}
							else
							{
								// On the last page, a pending level load takes precedence over
								// advancing the rank.
								if (levelScope.textDisplayLoad == null && !string.IsNullOrEmpty(levelButtonScope.load))
								{
									levelButtonScope.LoadLevel(null);
									levelScope.textDisplayLoad = levelScope.loadSuccessful ? decorativeTile : null;
								}
								if (levelScope.textDisplayLoad == null)
									AdvanceTextDisplayRank();
							}
						}
					}
				}

				MultilineTextDisplay.DrawText(_font, _textColor, _textScale, pages, textPlacementWidthHeight, leftTopBorder, currentPage, currentLine, currentCharacter);
				lastKeyState = keyState;
				lastMouseState = mouseState;
			}

			/// <summary>
			/// Moves to the first key above the current rank in the dictionary's enumeration order.
			/// With none left, the final rank is recorded and int.MaxValue marks the end.
			/// </summary>
			void AdvanceTextDisplayRank()
			{
				foreach (int rank in levelScope.textDisplayRanks.Keys)
				{
					if (rank > levelScope.currentTextDisplayRank)
					{
						levelScope.currentTextDisplayRank = rank;
						return;
					}
				}

				levelScope.finalTextDisplayRank = levelScope.currentTextDisplayRank;
				levelScope.currentTextDisplayRank = int.MaxValue;
				if (levelScope.textDisplayDecorativeTile != null)
				{
					levelScope.textDisplayDecorativeTile.Dispose();
					levelScope.textDisplayDecorativeTile = null;
				}
				if (menu.game.GameMode == GameModes.NonInteractive)
				{
					ShowWonMainMenu();
				}
				else
				{
					SetMenuButtonsVisible(true);
					Input.Enabled = true;
					levelScope.detachAll = true;
				}
			}

			/// <summary>
			/// _result is set to Won only for the MainMenu call, then restored.
			/// </summary>
			void ShowWonMainMenu()
			{
				Results savedResult = menu.game._result;
				menu.game._result = Results.Won;
				menu.game.MainMenu(null);
				menu.game._result = savedResult;
			}

			void SetMenuButtonsVisible(bool visible)
			{
				SetVisible(visible, menu.game.exit_level, menu.game.menu, menu.game.restart, menu.game.set_joker, menu.game.solve, menu.game.viewReplay);
				foreach (Button button in menu.game.speedButtons)
					button.Visible = visible;
				SetVisible(visible, menu.game.speed, menu.game.start, menu.game.replayBack, menu.game.replayBackFull, menu.game.replayForward, menu.game.replayForwardFull);
			}

			/// <summary>
			/// Null entries are skipped, since any of these buttons may be absent.
			/// </summary>
			static void SetVisible(bool visible, params Control[] buttons)
			{
				foreach (Control button in buttons)
				{
					if (button != null)
						button.Visible = visible;
				}
			}
		}

		private sealed class TranslationScope
		{
			public LevelButtonScope levelButtonScope;
			public ControlStyleScope style;
			public StateScope stateScope;
			public LevelScope levelScope;
			public SoundScope soundScope;
			public MenuScope menu;
			public string textToTranslate;
			public Control controlToTranslate;
			public string translatedText;
			public Vector2 initialTextScale;
			public Action UpdateTranslation;

			public void Translate()
			{
				var sprite = controlToTranslate;
				// NaN means the scale has not been captured yet. The first call records it.
				if (float.IsNaN(initialTextScale.X))
					initialTextScale = sprite.TextScale;
				// If the text no longer equals the last translation, something else replaced it,
				// and it is left alone.
				if (translatedText != sprite.Text)
					return;

				translatedText = sprite.Text = Localization.Translate(textToTranslate).Replace('_', ' ');
				var font = sprite.Font ?? Sprite.DefaultFont;
				// MeasureString throws on characters the font lacks. The text is then rebuilt from
				// measurable characters, with tabs turned into four spaces and anything else
				// dropped.
				try
				{
					font.MeasureString(sprite.Text);
				}
				catch (Exception)
				{
					string printable = "";
					foreach (char character in sprite.Text)
					{
						try
						{
							font.MeasureString(character.ToString());
							printable += character;
						}
						catch (Exception)
						{
							if (character == '\t')
								printable += "    ";
						}
					}
					translatedText = sprite.Text = printable;
				}
				// The sprite is scaled by ratio and its text scale by the inverse. With text 200
				// wide at initial scale 1 on a sprite 100 wide, ratio.X is 2: the sprite doubles
				// and the text scale halves.
				if (!levelButtonScope.fromTemplate)
				{
					Vector2 ratio = initialTextScale * (font.MeasureString(sprite.Text) / new Vector2(sprite.Width, sprite.Height));
					sprite.Scale = ratio * sprite.Scale;
					sprite.TextScale = Vector2.One / ratio * sprite.TextScale;
				}
			}

			/// <summary>
			/// Stops language changes from reaching a disposed control.
			/// </summary>
			public void OnDisposed(object sender, EventArgs e)
			{
				Localization.LanguageChanged -= UpdateTranslation;
			}
		}

		private sealed class ButtonFunctionScope
		{
			public LevelButtonScope levelButtonScope;
			public ControlStyleScope style;
			public StateScope stateScope;
			public LevelScope levelScope;
			public SoundScope soundScope;
			public MenuScope menu;
			public ButtonFunctions buttonFunction;
			public string loadAdditiveTo;

			public void Solve(Button which)
			{
				// Outside replay viewing, this reload counts as a restart.
				if (!menu.game.viewingReplay)
					menu.game.restarting = true;
				// In replay viewing with Solve, the current step count rides in LoadMode.
				// SolveEnd, and any press outside replay viewing, use LoadModes.Solve instead.
				// ChangeLevel(0) reloads the same level.
				menu.game.LoadMode = (LoadModes)menu.game.steps;
				if (buttonFunction == ButtonFunctions.SolveEnd || !menu.game.viewingReplay)
					menu.game.LoadMode = LoadModes.Solve;
				menu.game.ChangeLevel(0);
			}
		}

		private sealed class ChooseSlotScope
		{
			public ButtonFunctionScope functionScope;
			public LevelButtonScope levelButtonScope;
			public ControlStyleScope style;
			public StateScope stateScope;
			public LevelScope levelScope;
			public SoundScope soundScope;
			public MenuScope menu;
			public string slot;
			public double continuationTimeout;
			public int continuation;

			/// <summary>
			/// Goes to the first level after the current one whose index is not used by any slot.
			/// Nothing happens if the current level is not in the list.
			/// </summary>
			public void ChooseSlot(Button which)
			{
				menu.game.Slot = slot;
				int current = -1;
				for (int index = 0; index < menu.game.levels.Count; index++)
				{
					if (menu.game.level == menu.game.levels[index])
					{
						current = index;
						// Skips the current level itself as a candidate.
						index++;
					}
					if (current == -1)
						continue;

					bool free = true;
					for (int i = 0; i < style.slots.Count; i++)
					{
						if (index == style.slots[i].Value)
						{
							free = false;
							break;
						}
					}
					if (!free)
						continue;

					int delta = index - current;
					// Loads the continuation level additively with input off, then changes level
					// once continuationTimeout runs out. The field itself counts down, so a later
					// call on this scope does not wait.
					if (continuationTimeout > 0d && continuation != -1)
					{
						menu.game.LoadAdditiveTo = menu.game.level;
						menu.game.IsMouseVisible = false;
						menu.game.ChangeLevel(continuation - current);
						menu.game.LoadAdditiveCount = 0;
						menu.game.LoadAdditiveTo = null;
						menu.game.level = menu.label;
						Input.Enabled = false;
						// Declared before assignment so the handler can unsubscribe itself.
						Action<GameTime> timeout = null;
						timeout = gameTime =>
						{
							if ((continuationTimeout -= gameTime.ElapsedGameTime.TotalSeconds) <= 0d)
							{
								menu.game.DrawEnds -= timeout;
								menu.game.ChangeLevel(delta);
							}
						};
						menu.game.DrawEnds += timeout;
						return;
					}
					menu.game.ChangeLevel(delta);
					return;
				}
			}
		}

		private sealed class TrophyProgressBarMiddleScope
		{
			public Particle trophyProgressBarMiddle;
		}

		private sealed class TrophyProgressBarScope
		{
			public TrophyProgressBarMiddleScope middle;
			public ChooseSlotScope chooseSlot;
			public ButtonFunctionScope functionScope;
			public LevelButtonScope levelButtonScope;
			public ControlStyleScope style;
			public StateScope stateScope;
			public LevelScope levelScope;
			public SoundScope soundScope;
			public MenuScope menu;
			public Particle trophyProgressBarBeginning;
			public Particle trophyProgressBarEnd;
			public Button trophyProgressBarText;

			public void OnDisposed(object sender, EventArgs e)
			{
				// Each part is nulled after disposal, so a repeated Disposed does not dispose it
				// again.
				if (middle.trophyProgressBarMiddle != null)
					middle.trophyProgressBarMiddle.Dispose();
				middle.trophyProgressBarMiddle = null;
				if (trophyProgressBarBeginning != null)
					trophyProgressBarBeginning.Dispose();
				trophyProgressBarBeginning = null;
				if (trophyProgressBarEnd != null)
					trophyProgressBarEnd.Dispose();
				trophyProgressBarEnd = null;
				if (trophyProgressBarText != null)
					trophyProgressBarText.Dispose();
				trophyProgressBarText = null;
			}
		}

		private sealed class ChooseSlotIconScope
		{
			public ButtonFunctionScope functionScope;
			public LevelButtonScope levelButtonScope;
			public ControlStyleScope style;
			public StateScope stateScope;
			public LevelScope levelScope;
			public SoundScope soundScope;
			public MenuScope menu;
			public string icon;

			public void ChooseSlotIcon(Button which)
			{
				// FileMode.Create overwrites any earlier icon choice for this slot.
				using (var writer = new StreamWriter(Game.OpenStorageStream(menu.game.Slot + "Icon", FileMode.Create)))
				{
					writer.WriteLine(icon);
				}
				menu.game.ChangeLevel(1);
			}
		}

		private sealed class SkipChooseSlotIconScope
		{
			public ChooseSlotIconScope chooseSlotIcon;
			public ButtonFunctionScope functionScope;
			public LevelButtonScope levelButtonScope;
			public ControlStyleScope style;
			public StateScope stateScope;
			public LevelScope levelScope;
			public SoundScope soundScope;
			public MenuScope menu;
			public Action<GameTime> SkipChooseSlotIcon;
			public int skipChooseSlotIconCount;

			public void Update(GameTime gameTime)
			{
				// Post-decrement: a count of 2 fires on the third Update.
				if (skipChooseSlotIconCount-- == 0)
				{
					menu.game.UpdateEnds -= SkipChooseSlotIcon;
					float savedFadeDuration = menu.game.Settings.FadeDuration;
					// Fade is zeroed only for this change, so it happens without a fade, then
					// restored.
					menu.game.Settings.FadeDuration = 0f;
					menu.game.ChangeLevel(1);
					menu.game.Settings.FadeDuration = savedFadeDuration;
				}
			}
		}

		private sealed class LanguageScope
		{
			public ButtonFunctionScope functionScope;
			public LevelButtonScope levelButtonScope;
			public ControlStyleScope style;
			public StateScope stateScope;
			public LevelScope levelScope;
			public SoundScope soundScope;
			public MenuScope menu;
			public int direction;

			public void ChangeLanguage(Button which)
			{
				// An unrecognized current language counts as index 0.
				int index = 0;
				for (int i = 0; i < style.languages.Key.Count; i++)
				{
					if (menu.game.Language == "Languages\\" + style.languages.Key[i] + "\\")
					{
						index = i;
						break;
					}
				}
				// Wraps at the ends: -1 becomes the last language and Count becomes 0.
				index += direction;
				if (index < 0)
					index = style.languages.Key.Count - 1;
				if (index >= style.languages.Key.Count)
					index = 0;
				menu.game.Language = "Languages\\" + (UserSettings.Language = style.languages.Key[index]) + "\\";

				object languageControl = style.languages.Value;
				if (languageControl != null)
				{
					((Sprite)languageControl).Texture = menu.game.ContentLoad<TextureSections>(menu.game.Language + "Language") ?? menu.game.ContentLoad<TextureSections>("Language");
					if (languageControl is Button)
					{
						var languageButton = (Button)languageControl;
						languageButton.TexturePush = languageButton.TextureOver = ((Sprite)languageControl).Texture;
					}
				}
				// Reloaded last, so translations see the new Language.
				Localization.Reload();
			}
		}

		private sealed class LinkScope
		{
			public ButtonFunctionScope functionScope;
			public LevelButtonScope levelButtonScope;
			public ControlStyleScope style;
			public StateScope stateScope;
			public LevelScope levelScope;
			public SoundScope soundScope;
			public MenuScope menu;
			public string link;

			public void OpenLink(Button which)
			{
				if (!string.IsNullOrEmpty(link))
				{
					try
					{
						// UseShellExecute lets the system's default handler open the link.
						// Failures are ignored.
						Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
					}
					catch (Exception)
					{
					}
				}
				// The game exits whether or not a link was opened.
				menu.game.Exit();
			}
		}

		private sealed class ShowAutoloadOnceScope
		{
			public ButtonFunctionScope functionScope;
			public LevelButtonScope levelButtonScope;
			public ControlStyleScope style;
			public StateScope stateScope;
			public LevelScope levelScope;
			public SoundScope soundScope;
			public MenuScope menu;
			public string loadLevel;

			public void ShowAutoloadOnce(Button which)
			{
				int current = -1;
				int target = -1;
				for (int i = 0; i < menu.game.levels.Count; i++)
				{
					if (menu.game.level == menu.game.levels[i])
						current = i;
					// Level names may be listed with a "..\\" prefix, so both forms match. If
					// either level is not found, nothing happens.
					if (loadLevel == menu.game.levels[i] || "..\\" + loadLevel == menu.game.levels[i])
						target = i;
					if (current != -1 && target != -1)
					{
						menu.game.ChangeLevel(target - current);
						// Set after ChangeLevel. LoadLevel clears postAutoloadOnce when it starts.
						menu.game.postAutoloadOnce = menu.label;
						return;
					}
				}
			}
		}

		private sealed class StepsDisplayScope
		{
			public ButtonFunctionScope functionScope;
			public LevelButtonScope levelButtonScope;
			public ControlStyleScope style;
			public StateScope stateScope;
			public LevelScope levelScope;
			public SoundScope soundScope;
			public MenuScope menu;
			public string stepsDisplay;
			public Action<GameTime> UpdateStepsDisplay;

			public void Update(GameTime gameTime)
			{
				// Translated every frame so a language change shows up. Text is only assigned when
				// it differs.
				string text = Localization.Translate(stepsDisplay).Replace('_', ' ');
				if (levelButtonScope.control.Text != text)
					levelButtonScope.control.Text = text;
			}

			public void OnDisposed(object sender, EventArgs e)
			{
				menu.game.DrawEnds -= UpdateStepsDisplay;
			}
		}

		private sealed partial class ToggleFullScreenScope
		{
			public ButtonFunctionScope functionScope;
			public LevelButtonScope levelButtonScope;
			public ControlStyleScope style;
			public StateScope stateScope;
			public LevelScope levelScope;
			public SoundScope soundScope;
			public MenuScope menu;
			public Button toggleFullScreen;
			public string[] states;
		}
	}
}
