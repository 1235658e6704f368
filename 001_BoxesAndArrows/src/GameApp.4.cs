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
				if (jy.currentTextDisplayRank != int.MaxValue || ka.hn.GameMode != GameModes.NonInteractive)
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
						if (visible && ka.hn.soundsByLevel.TryGetValue(file.Key, out levelSounds))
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
					if (ka.hn.GameMode == GameModes.NonInteractive && lastTextDisplayRank != jy.currentTextDisplayRank)
						jz.HandleSounds(sounds);
					lastTextDisplayRank = jy.currentTextDisplayRank;
				}

				if (jy.currentTextDisplayRank == int.MaxValue && ka.hn.GameMode == GameModes.NonInteractive && jt.rank == jy.finalTextDisplayRank)
				{
					foreach (var file in jw.addedDecorativeTilesFiles)
					{
						if (file.Value.Key.Contains(jy.finalTextDisplayRank) && file.Value.Value.Count > 0)
						{
							MultilineTextDisplay.DrawText(_font, _textColor, _textScale, jt.pages, ju.textPlacementWidthHeight, jt.leftTopBorder, currentPage, currentLine, currentCharacter);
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
					ka.hn.DrawEnds -= ShowText;
					return;
				}

				if ((object)ka.hn.start != null && ((DrawableGameComponent)ka.hn.start).Visible)
					SetMenuButtonsVisible(false);

				if (jy.currentTextDisplayRank == int.MaxValue)
					Input.Enabled = true;

				Input.Enabled = true;
				KeyboardState keyState = Input.Keyboard.GetState();
				MouseState mouseState = Input.Mouse.GetState();
				Input.Enabled = false;

				if (checkedFirst != null && ReferenceEquals(checkedFirst, decorativeTile) && jy.textDisplayLoad == null)
				{
					if (ka.hn.GameMode == GameModes.NonInteractive)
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

				if (keyState.IsKeyDown(Keys.Escape) && !lastKeyState.IsKeyDown(Keys.Escape) && jy.textDisplayLoad == null && ka.hn.GameMode == GameModes.NonInteractive)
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

				if (jt.rank != jy.currentTextDisplayRank)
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

				if (currentLine < jt.pages[currentPage].Count || currentCharacter < jt.pages[currentPage][currentLine - 1].Length)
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
						if (jy.textLoop == null && currentCharacter > 1 && ka.hn.Settings.Assignments.TryGetValue("TextLoopSound", out loopSound))
							jy.textLoop = new DecorativeTile(loopSound);
					}

					if (skip)
					{
						currentLine = jt.pages[currentPage].Count;
						currentCharacter = jt.pages[currentPage][currentLine - 1].Length;
					}
					else
					{
						if (jy.textDisplayDecorativeTile != null)
						{
							jy.textDisplayDecorativeTile.Dispose();
							jy.textDisplayDecorativeTile = null;
						}
						charactersPerSecondThreshold += gameTime.ElapsedGameTime.TotalSeconds;
						if (charactersPerSecondThreshold >= 1f / ka.hn.Settings.TextCharactersPerSecond)
						{
							currentCharacter += (int)(charactersPerSecondThreshold * ka.hn.Settings.TextCharactersPerSecond);
							charactersPerSecondThreshold = 0d;
							if (jt.pages[currentPage][currentLine - 1].Length < currentCharacter)
							{
								currentCharacter = 0;
								currentLine++;
								if (currentLine > jt.pages[currentPage].Count)
								{
									currentLine--;
									currentCharacter = jt.pages[currentPage][currentLine - 1].Length;
								}
							}
						}
					}
				}
				else
				{
					jy.textDisplayRanks.TryGetValue(jt.rank, out jt.rankDecorativeTiles);
					jt.rankDecorativeTiles.Remove(decorativeTile);
					if (jt.rankDecorativeTiles.Count == 0)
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
							if (jt.pages.Count > currentPage + 1)
							{
								jt.rankDecorativeTiles.Add(decorativeTile);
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

				MultilineTextDisplay.DrawText(_font, _textColor, _textScale, jt.pages, ju.textPlacementWidthHeight, jt.leftTopBorder, currentPage, currentLine, currentCharacter);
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
				if (ka.hn.GameMode == GameModes.NonInteractive)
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
				Results savedResult = ka.hn._result;
				ka.hn._result = Results.Won;
				ka.hn.MainMenu(null);
				ka.hn._result = savedResult;
			}

			void SetMenuButtonsVisible(bool visible)
			{
				SetVisible(visible, ka.hn.exit_level, ka.hn.menu, ka.hn.restart, ka.hn.set_joker, ka.hn.solve, ka.hn.viewReplay);
				foreach (Button button in ka.hn.speedButtons)
					((DrawableGameComponent)button).Visible = visible;
				SetVisible(visible, ka.hn.speed, ka.hn.start, ka.hn.replayBack, ka.hn.replayBackFull, ka.hn.replayForward, ka.hn.replayForwardFull);
			}

			static void SetVisible(bool visible, params Button[] buttons)
			{
				foreach (Button button in buttons)
				{
					if ((object)button != null)
						((DrawableGameComponent)button).Visible = visible;
				}
			}
		}

		private sealed class ad
		{
			public v kd;
			public s ke;
			public q kf;
			public p kg;
			public o kh;
			public n ki;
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
					sprite.Text = printable;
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
			public v kl;
			public s km;
			public q kn;
			public p ko;
			public o kp;
			public n kq;
			public ButtonFunctions buttonFunction;
			public string loadAdditiveTo;

			public void ks(Button which)
			{
				if (!kq.hn.viewingReplay)
					kq.hn.restarting = true;
				kq.hn.LoadMode = (LoadModes)kq.hn.steps;
				if (buttonFunction == ButtonFunctions.SolveEnd || !kq.hn.viewingReplay)
					kq.hn.LoadMode = LoadModes.Solve;
				kq.hn.ChangeLevel(0);
			}
		}

		private sealed class af
		{
			public ae kt;
			public v ku;
			public s kv;
			public q kw;
			public p kx;
			public o ky;
			public n kz;
			public string slot;
			public double continuationTimeout;
			public int continuation;

			public void la(Button which)
			{
				kz.hn.Slot = slot;
				int current = -1;
				for (int index = 0; index < kz.hn.levels.Count; index++)
				{
					if (kz.hn.level == kz.hn.levels[index])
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
						kz.hn.LoadAdditiveTo = kz.hn.level;
						kz.hn.IsMouseVisible = false;
						kz.hn.ChangeLevel(continuation - current);
						kz.hn.LoadAdditiveCount = 0;
						kz.hn.LoadAdditiveTo = null;
						kz.hn.level = kz.l;
						Input.Enabled = false;
						Action<GameTime> timeout = null;
						timeout = gameTime =>
						{
							if ((continuationTimeout -= gameTime.ElapsedGameTime.TotalSeconds) <= 0d)
							{
								kz.hn.DrawEnds -= timeout;
								kz.hn.ChangeLevel(delta);
							}
						};
						kz.hn.DrawEnds += timeout;
						return;
					}
					kz.hn.ChangeLevel(delta);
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
			public v lo;
			public s lp;
			public q lq;
			public p lr;
			public o ls;
			public n lt;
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
			public v lw;
			public s lx;
			public q ly;
			public p lz;
			public o ma;
			public n mb;
			public string icon;

			public void mc(Button which)
			{
				using (var writer = new StreamWriter(Game.OpenStorageStream(mb.hn.Slot + "Icon", FileMode.Create)))
				{
					writer.WriteLine(icon);
				}
				mb.hn.ChangeLevel(1);
			}
		}

		private sealed class al
		{
			public ak md;
			public ae me;
			public v mf;
			public s mg;
			public q mh;
			public p mi;
			public o mj;
			public n mk;
			public Action<GameTime> SkipChooseSlotIcon;
			public int skipChooseSlotIconCount;

			public void ml(GameTime gameTime)
			{
				if (skipChooseSlotIconCount-- == 0)
				{
					mk.hn.UpdateEnds -= SkipChooseSlotIcon;
					float savedFadeDuration = mk.hn.Settings.FadeDuration;
					mk.hn.Settings.FadeDuration = 0f;
					mk.hn.ChangeLevel(1);
					mk.hn.Settings.FadeDuration = savedFadeDuration;
				}
			}
		}

		private sealed class am
		{
			public ae mm;
			public v mn;
			public s mo;
			public q mp;
			public p mq;
			public o mr;
			public n ms;
			public int direction;

			public void mt(Button which)
			{
				int index = 0;
				for (int i = 0; i < mo.languages.Key.Count; i++)
				{
					if (ms.hn.Language == "Languages\\" + mo.languages.Key[i] + "\\")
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
				ms.hn.Language = "Languages\\" + (UserSettings.Language = mo.languages.Key[index]) + "\\";

				object languageControl = mo.languages.Value;
				if (languageControl != null)
				{
					((Sprite)languageControl).Texture = ms.hn.ContentLoad<TextureSections>(ms.hn.Language + "Language") ?? ms.hn.ContentLoad<TextureSections>("Language");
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
			public v mv;
			public s mw;
			public q mx;
			public p my;
			public o mz;
			public n na;
			public string link;

			public void nb(Button which)
			{
				if (!string.IsNullOrEmpty(link))
				{
					try
					{
						Process.Start(link);
					}
					catch (Exception)
					{
					}
				}
				na.hn.Exit();
			}
		}

		private sealed class ao
		{
			public ae nc;
			public v nd;
			public s ne;
			public q nf;
			public p ng;
			public o nh;
			public n ni;
			public string loadLevel;

			public void nj(Button which)
			{
				int current = -1;
				int target = -1;
				for (int i = 0; i < ni.hn.levels.Count; i++)
				{
					if (ni.hn.level == ni.hn.levels[i])
						current = i;
					if (loadLevel == ni.hn.levels[i] || "..\\" + loadLevel == ni.hn.levels[i])
						target = i;
					if (current != -1 && target != -1)
					{
						ni.hn.ChangeLevel(target - current);
						ni.hn.postAutoloadOnce = ni.l;
						return;
					}
				}
			}
		}

		private sealed class ap
		{
			public ae nk;
			public v nl;
			public s nm;
			public q nn;
			public p no;
			public o np;
			public n nq;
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
				nq.hn.DrawEnds -= UpdateStepsDisplay;
			}
		}

		private sealed partial class aq
		{
			public ae nt;
			public v nu;
			public s nv;
			public q nw;
			public p nx;
			public o ny;
			public n nz;
			public Button toggleFullScreen;
			public string[] states;
		}
	}
}
