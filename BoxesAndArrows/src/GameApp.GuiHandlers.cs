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
		private sealed partial class ac
		{
			public void kc(GameTime gameTime)
			{
				if (jy.currentTextDisplayRank != int.MaxValue || ka.game.GameMode != GameModes.NonInteractive)
				{
					var sounds = new List<string>(new string[1]);
					foreach (var file in jw.addedDecorativeTilesFiles)
					{
						bool visible = file.Value.Key.Contains(jy.currentTextDisplayRank);
						foreach (DecorativeTile tile in file.Value.Value)
						{
							if (tile.Visible != visible)
								tile.Visible = visible;
						}
						List<string> levelSounds;
						if (visible && ka.game.soundsByLevel.TryGetValue(file.Key, out levelSounds))
						{
							for (int i = 0; i < levelSounds.Count; i++)
							{
								if (string.IsNullOrEmpty(levelSounds[i]))
									continue;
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
					if (ka.game.GameMode == GameModes.NonInteractive && lastTextDisplayRank != jy.currentTextDisplayRank)
						jz.HandleSounds(sounds);
					lastTextDisplayRank = jy.currentTextDisplayRank;
				}

				if (jy.currentTextDisplayRank == int.MaxValue && ka.game.GameMode == GameModes.NonInteractive && rank == jy.finalTextDisplayRank)
				{
					foreach (var file in jw.addedDecorativeTilesFiles)
					{
						if (file.Value.Key.Contains(jy.finalTextDisplayRank) && file.Value.Value.Count > 0)
						{
							MultilineTextDisplay.DrawText(_font, _textColor, _textScale, pages, textPlacementWidthHeight, leftTopBorder, currentPage, currentLine, currentCharacter);
							break;
						}
					}
				}

				if (detach || jy.detachAll)
				{
					if (jy.detachAll && jy.textDisplayDecorativeTile != null)
					{
						jy.textDisplayDecorativeTile.Dispose();
						jy.textDisplayDecorativeTile = null;
					}
					decorativeTile.Visible = false;
					if (jy.textLoop != null)
					{
						jy.textLoop.Dispose();
						jy.textLoop = null;
					}
					ka.game.DrawEnds -= ShowText;
					return;
				}

				if ((object)ka.game.start != null && ((DrawableGameComponent)ka.game.start).Visible)
					SetMenuButtonsVisible(false);

				if (jy.currentTextDisplayRank == int.MaxValue)
					Input.Enabled = true;

				Input.Enabled = true;
				KeyboardState keyState = Input.Keyboard.GetState();
				MouseState mouseState = Input.Mouse.GetState();
				Input.Enabled = false;

				if (checkedFirst != null && ReferenceEquals(checkedFirst, decorativeTile) && jy.textDisplayLoad == null)
				{
					if (ka.game.GameMode == GameModes.NonInteractive)
					{
						jy.textDisplayLoad = decorativeTile;
						ShowWonMainMenu();
					}
					else
					{
						Input.Enabled = true;
						jy.detachAll = true;
					}
				}

				if (keyState.IsKeyDown(Keys.Escape) && !lastKeyState.IsKeyDown(Keys.Escape) && jy.textDisplayLoad == null && ka.game.GameMode == GameModes.NonInteractive)
				{
					if (!string.IsNullOrEmpty(jv.load))
					{
						jv.LoadLevel(null);
						jy.textDisplayLoad = jy.loadSuccessful ? decorativeTile : null;
					}
					else if (checkedFirst == null)
					{
						checkedFirst = decorativeTile;
					}
				}

				if (rank != jy.currentTextDisplayRank)
				{
					decorativeTile.Visible = false;
					return;
				}

				decorativeTile.Visible = true;
				bool skip = false;
				if ((currentLine > 1 || currentCharacter > 1) && jy.textDisplayLoad == null)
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

				if (currentLine < pages[currentPage].Count || currentCharacter < pages[currentPage][currentLine - 1].Length)
				{
					if (jy.textDisplayLoad != null)
					{
						if (jy.textLoop != null)
						{
							jy.textLoop.Dispose();
							jy.textLoop = null;
						}
					}
					else
					{
						string loopSound = null;
						if (jy.textLoop == null && currentCharacter > 1 && ka.game.Settings.Assignments.TryGetValue("TextLoopSound", out loopSound))
							jy.textLoop = new DecorativeTile(loopSound);
					}

					if (skip)
					{
						currentLine = pages[currentPage].Count;
						currentCharacter = pages[currentPage][currentLine - 1].Length;
					}
					else
					{
						if (jy.textDisplayDecorativeTile != null)
						{
							jy.textDisplayDecorativeTile.Dispose();
							jy.textDisplayDecorativeTile = null;
						}
						charactersPerSecondThreshold += gameTime.ElapsedGameTime.TotalSeconds;
						if (charactersPerSecondThreshold >= 1f / ka.game.Settings.TextCharactersPerSecond)
						{
							currentCharacter += (int)(charactersPerSecondThreshold * ka.game.Settings.TextCharactersPerSecond);
							charactersPerSecondThreshold = 0d;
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
					jy.textDisplayRanks.TryGetValue(rank, out rankDecorativeTiles);
					rankDecorativeTiles.Remove(decorativeTile);
					if (rankDecorativeTiles.Count == 0)
					{
						if (jy.textLoop != null)
						{
							jy.textLoop.Dispose();
							jy.textLoop = null;
						}
						if (jy.textDisplayDecorativeTile == null && jw.textDisplayDecorativeTileTemplate != null)
						{
							jy.textDisplayDecorativeTile = new DecorativeTile(jw.textDisplayDecorativeTileTemplate.Name);
							jy.textDisplayDecorativeTile.Layer = jw.textDisplayDecorativeTileTemplate.Layer;
							jy.textDisplayDecorativeTile.Position = jw.textDisplayDecorativeTileTemplate.Position;
							jy.textDisplayDecorativeTile.Rotation = jw.textDisplayDecorativeTileTemplate.Rotation;
						}
						if (skip)
						{
							if (pages.Count > currentPage + 1)
							{
								rankDecorativeTiles.Add(decorativeTile);
								currentPage++;
								currentLine = 1;
								currentCharacter = 0;
							}
							else
							{
								if (jy.textDisplayLoad == null && !string.IsNullOrEmpty(jv.load))
								{
									jv.LoadLevel(null);
									jy.textDisplayLoad = jy.loadSuccessful ? decorativeTile : null;
								}
								if (jy.textDisplayLoad == null)
									AdvanceTextDisplayRank();
							}
						}
					}
				}

				MultilineTextDisplay.DrawText(_font, _textColor, _textScale, pages, textPlacementWidthHeight, leftTopBorder, currentPage, currentLine, currentCharacter);
				lastKeyState = keyState;
				lastMouseState = mouseState;
			}

			void AdvanceTextDisplayRank()
			{
				foreach (int rank in jy.textDisplayRanks.Keys)
				{
					if (rank > jy.currentTextDisplayRank)
					{
						jy.currentTextDisplayRank = rank;
						return;
					}
				}

				jy.finalTextDisplayRank = jy.currentTextDisplayRank;
				jy.currentTextDisplayRank = int.MaxValue;
				if (jy.textDisplayDecorativeTile != null)
				{
					jy.textDisplayDecorativeTile.Dispose();
					jy.textDisplayDecorativeTile = null;
				}
				if (ka.game.GameMode == GameModes.NonInteractive)
				{
					ShowWonMainMenu();
				}
				else
				{
					SetMenuButtonsVisible(true);
					Input.Enabled = true;
					jy.detachAll = true;
				}
			}

			void ShowWonMainMenu()
			{
				Results savedResult = ka.game._result;
				ka.game._result = Results.Won;
				ka.game.MainMenu(null);
				ka.game._result = savedResult;
			}

			void SetMenuButtonsVisible(bool visible)
			{
				SetVisible(visible, ka.game.exit_level, ka.game.menu, ka.game.restart, ka.game.set_joker, ka.game.solve, ka.game.viewReplay);
				foreach (Button button in ka.game.speedButtons)
					((DrawableGameComponent)button).Visible = visible;
				SetVisible(visible, ka.game.speed, ka.game.start, ka.game.replayBack, ka.game.replayBackFull, ka.game.replayForward, ka.game.replayForwardFull);
			}

			static void SetVisible(bool visible, params Control[] buttons)
			{
				foreach (Control button in buttons)
				{
					if ((object)button != null)
						((DrawableGameComponent)button).Visible = visible;
				}
			}
		}

		private sealed class ad
		{
			public LevelButtonScope kd;
			public ControlStyleScope ke;
			public StateScope kf;
			public LevelScope kg;
			public SoundScope kh;
			public MenuScope ki;
			public string textToTranslate;
			public Control controlToTranslate;
			public string translatedText;
			public Vector2 initialTextScale;
			public Action UpdateTranslation;

			public void kj()
			{
				var sprite = (Sprite)controlToTranslate;
				if (float.IsNaN(initialTextScale.X))
					initialTextScale = sprite.TextScale;
				if (translatedText != sprite.Text)
					return;

				translatedText = sprite.Text = Localization.Translate(textToTranslate).Replace('_', ' ');
				var font = sprite.Font ?? Sprite.DefaultFont;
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
				if (!kd.fromTemplate)
				{
					Vector2 ratio = initialTextScale * (font.MeasureString(sprite.Text) / new Vector2(sprite.Width, sprite.Height));
					sprite.Scale = ratio * sprite.Scale;
					sprite.TextScale = Vector2.One / ratio * sprite.TextScale;
				}
			}

			public void kk(object sender, EventArgs e)
			{
				Localization.LanguageChanged -= UpdateTranslation;
			}
		}

		private sealed class ae
		{
			public LevelButtonScope kl;
			public ControlStyleScope km;
			public StateScope kn;
			public LevelScope ko;
			public SoundScope kp;
			public MenuScope kq;
			public ButtonFunctions buttonFunction;
			public string loadAdditiveTo;

			public void ks(Button which)
			{
				if (!kq.game.viewingReplay)
					kq.game.restarting = true;
				kq.game.LoadMode = (LoadModes)kq.game.steps;
				if (buttonFunction == ButtonFunctions.SolveEnd || !kq.game.viewingReplay)
					kq.game.LoadMode = LoadModes.Solve;
				kq.game.ChangeLevel(0);
			}
		}

		private sealed class af
		{
			public ae kt;
			public LevelButtonScope ku;
			public ControlStyleScope kv;
			public StateScope kw;
			public LevelScope kx;
			public SoundScope ky;
			public MenuScope kz;
			public string slot;
			public double continuationTimeout;
			public int continuation;

			public void la(Button which)
			{
				kz.game.Slot = slot;
				int current = -1;
				for (int index = 0; index < kz.game.levels.Count; index++)
				{
					if (kz.game.level == kz.game.levels[index])
					{
						current = index;
						index++;
					}
					if (current == -1)
						continue;

					bool free = true;
					for (int i = 0; i < kv.slots.Count; i++)
					{
						if (index == kv.slots[i].Value)
						{
							free = false;
							break;
						}
					}
					if (!free)
						continue;

					int delta = index - current;
					if (continuationTimeout > 0d && continuation != -1)
					{
						kz.game.LoadAdditiveTo = kz.game.level;
						kz.game.IsMouseVisible = false;
						kz.game.ChangeLevel(continuation - current);
						kz.game.LoadAdditiveCount = 0;
						kz.game.LoadAdditiveTo = null;
						kz.game.level = kz.label;
						Input.Enabled = false;
						Action<GameTime> timeout = null;
						timeout = gameTime =>
						{
							if ((continuationTimeout -= gameTime.ElapsedGameTime.TotalSeconds) <= 0d)
							{
								kz.game.DrawEnds -= timeout;
								kz.game.ChangeLevel(delta);
							}
						};
						kz.game.DrawEnds += timeout;
						return;
					}
					kz.game.ChangeLevel(delta);
					return;
				}
			}
		}

		private sealed class ai
		{
			public Particle trophyProgressBarMiddle;
		}

		private sealed class aj
		{
			public ai ll;
			public af lm;
			public ae ln;
			public LevelButtonScope lo;
			public ControlStyleScope lp;
			public StateScope lq;
			public LevelScope lr;
			public SoundScope ls;
			public MenuScope lt;
			public Particle trophyProgressBarBeginning;
			public Particle trophyProgressBarEnd;
			public Button trophyProgressBarText;

			public void lu(object sender, EventArgs e)
			{
				if (ll.trophyProgressBarMiddle != null)
					ll.trophyProgressBarMiddle.Dispose();
				ll.trophyProgressBarMiddle = null;
				if (trophyProgressBarBeginning != null)
					trophyProgressBarBeginning.Dispose();
				trophyProgressBarBeginning = null;
				if (trophyProgressBarEnd != null)
					trophyProgressBarEnd.Dispose();
				trophyProgressBarEnd = null;
				if ((object)trophyProgressBarText != null)
					((GameComponent)trophyProgressBarText).Dispose();
				trophyProgressBarText = null;
			}
		}

		private sealed class ak
		{
			public ae lv;
			public LevelButtonScope lw;
			public ControlStyleScope lx;
			public StateScope ly;
			public LevelScope lz;
			public SoundScope ma;
			public MenuScope mb;
			public string icon;

			public void mc(Button which)
			{
				using (var writer = new StreamWriter(Game.OpenStorageStream(mb.game.Slot + "Icon", FileMode.Create)))
				{
					writer.WriteLine(icon);
				}
				mb.game.ChangeLevel(1);
			}
		}

		private sealed class al
		{
			public ak md;
			public ae me;
			public LevelButtonScope mf;
			public ControlStyleScope mg;
			public StateScope mh;
			public LevelScope mi;
			public SoundScope mj;
			public MenuScope mk;
			public Action<GameTime> SkipChooseSlotIcon;
			public int skipChooseSlotIconCount;

			public void ml(GameTime gameTime)
			{
				if (skipChooseSlotIconCount-- == 0)
				{
					mk.game.UpdateEnds -= SkipChooseSlotIcon;
					float savedFadeDuration = mk.game.Settings.FadeDuration;
					mk.game.Settings.FadeDuration = 0f;
					mk.game.ChangeLevel(1);
					mk.game.Settings.FadeDuration = savedFadeDuration;
				}
			}
		}

		private sealed class am
		{
			public ae mm;
			public LevelButtonScope mn;
			public ControlStyleScope mo;
			public StateScope mp;
			public LevelScope mq;
			public SoundScope mr;
			public MenuScope ms;
			public int direction;

			public void mt(Button which)
			{
				int index = 0;
				for (int i = 0; i < mo.languages.Key.Count; i++)
				{
					if (ms.game.Language == "Languages\\" + mo.languages.Key[i] + "\\")
					{
						index = i;
						break;
					}
				}
				index += direction;
				if (index < 0)
					index = mo.languages.Key.Count - 1;
				if (index >= mo.languages.Key.Count)
					index = 0;
				ms.game.Language = "Languages\\" + (UserSettings.Language = mo.languages.Key[index]) + "\\";

				object languageControl = mo.languages.Value;
				if (languageControl != null)
				{
					((Sprite)languageControl).Texture = ms.game.ContentLoad<TextureSections>(ms.game.Language + "Language") ?? ms.game.ContentLoad<TextureSections>("Language");
					if (languageControl is Button)
					{
						var languageButton = (Button)languageControl;
						languageButton.TexturePush = languageButton.TextureOver = ((Sprite)languageControl).Texture;
					}
				}
				Localization.Reload();
			}
		}

		private sealed class an
		{
			public ae mu;
			public LevelButtonScope mv;
			public ControlStyleScope mw;
			public StateScope mx;
			public LevelScope my;
			public SoundScope mz;
			public MenuScope na;
			public string link;

			public void nb(Button which)
			{
				if (!string.IsNullOrEmpty(link))
				{
					try
					{
						Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
					}
					catch (Exception)
					{
					}
				}
				na.game.Exit();
			}
		}

		private sealed class ao
		{
			public ae nc;
			public LevelButtonScope nd;
			public ControlStyleScope ne;
			public StateScope nf;
			public LevelScope ng;
			public SoundScope nh;
			public MenuScope ni;
			public string loadLevel;

			public void nj(Button which)
			{
				int current = -1;
				int target = -1;
				for (int i = 0; i < ni.game.levels.Count; i++)
				{
					if (ni.game.level == ni.game.levels[i])
						current = i;
					if (loadLevel == ni.game.levels[i] || "..\\" + loadLevel == ni.game.levels[i])
						target = i;
					if (current != -1 && target != -1)
					{
						ni.game.ChangeLevel(target - current);
						ni.game.postAutoloadOnce = ni.label;
						return;
					}
				}
			}
		}

		private sealed class ap
		{
			public ae nk;
			public LevelButtonScope nl;
			public ControlStyleScope nm;
			public StateScope nn;
			public LevelScope no;
			public SoundScope np;
			public MenuScope nq;
			public string stepsDisplay;
			public Action<GameTime> UpdateStepsDisplay;

			public void nr(GameTime gameTime)
			{
				string text = Localization.Translate(stepsDisplay).Replace('_', ' ');
				if (((Sprite)nl.control).Text != text)
					((Sprite)nl.control).Text = text;
			}

			public void ns(object sender, EventArgs e)
			{
				nq.game.DrawEnds -= UpdateStepsDisplay;
			}
		}

		private sealed partial class aq
		{
			public ae nt;
			public LevelButtonScope nu;
			public ControlStyleScope nv;
			public StateScope nw;
			public LevelScope nx;
			public SoundScope ny;
			public MenuScope nz;
			public Button toggleFullScreen;
			public string[] states;
		}
	}
}
