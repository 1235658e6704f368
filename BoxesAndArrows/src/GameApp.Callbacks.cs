/*
 * Builds closures that the game attaches to its per-frame DrawEnds and UpdateEnds events or to
 * button clicks. Each closure captures its own locals and, where it finishes, removes itself from
 * the event it was added to. The closures cover full-screen toggling, time-sliced asset
 * preloading, level jumps, message sequences that fade in and wait for a fresh key or mouse press,
 * mover animation and end-of-level handling. Several of them share the endLevelGUI field as a
 * signal: NaN, negative infinity, zero and a positive countdown each steer a different branch.
 */
#region Using Statements
using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Game;
#endregion
namespace Game
{
	public partial class GameApp : Game
	{
		/// <summary>
		/// The states array must hold at least three entries: states[0] and states[1] are the
		/// texture suffixes for full screen and windowed, and states[2] is the prefix they are
		/// appended to. Before entering full screen, the current viewport size is stored so that
		/// leaving full screen can restore it.
		/// </summary>
		System.Action<Button> toggleFullScreen_Click(Button toggleFullScreen, string[] states) {
			System.Action<Button> toggleFullScreen_Click = delegate(Button which) {
				if (!UserSettings.IsFullScreen) {
					UserSettings.WindowedSize = new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
					GraphicsDeviceManager.PreferredBackBufferWidth = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width;
					GraphicsDeviceManager.PreferredBackBufferHeight = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;
				}
				else {
					// A zero stored size means no windowed size was ever saved. Infinity then
					// makes the Math.Min calls below fall back to the display size. For example, a
					// 1920x1080 display with the manager still full screen gives a 1916x1057
					// window.
					Vector2 size = UserSettings.WindowedSize == Vector2.Zero ? new Vector2(float.PositiveInfinity, float.PositiveInfinity) : UserSettings.WindowedSize;

					GraphicsDeviceManager.PreferredBackBufferWidth = (int)Math.Min(GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width - (GraphicsDeviceManager.IsFullScreen ? 4 : 0), size.X);
					GraphicsDeviceManager.PreferredBackBufferHeight = (int)Math.Min(GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height - (GraphicsDeviceManager.IsFullScreen ? 23 : 0), size.Y);
				}
				GraphicsDeviceManager.ToggleFullScreen();
				// The setting is copied from the manager after the toggle, so it records the state
				// actually reached.
				UserSettings.IsFullScreen = GraphicsDeviceManager.IsFullScreen;

				Window.AllowUserResizing = !GraphicsDeviceManager.IsFullScreen;

				// Index 0 is used for full screen and 1 for windowed. The reload is skipped when
				// the button already shows the right suffix. The Over, Push and Disabled textures
				// are derived from the new base texture name.
				int state = UserSettings.IsFullScreen ? 0 : 1;
				if (!toggleFullScreen.Texture.Name.EndsWith(states[state])) {
					toggleFullScreen.Texture = ContentLoad<TextureSections>(states[2] + states[state]);
					toggleFullScreen.TextureOver = ContentLoad<TextureSections>(toggleFullScreen.Texture.Name + "_Over");
					toggleFullScreen.TexturePush = ContentLoad<TextureSections>(toggleFullScreen.Texture.Name + "_Push");
					toggleFullScreen.TextureDisabled = ContentLoad<TextureSections>(toggleFullScreen.Texture.Name + "_Disabled");
				}
			};
			return toggleFullScreen_Click;
		}
		/// <summary>
		/// txsIndex -1 means loading has not started, and it only starts on a call made while input
		/// is enabled; that call then disables input. Sounds load first, then textures, and entries
		/// starting with "..\\" are skipped but still counted.
		/// </summary>
		System.Action<Microsoft.Xna.Framework.GameTime> PreloadFiles(ReadOnlyCollection<string> txs, ReadOnlyCollection<string> wav) {
			int txsIndex = -1;
			int wavIndex = 0;
			System.Action<Microsoft.Xna.Framework.GameTime> Preload = null;
			Preload = delegate(GameTime gameTime) {
				if (Input.Enabled) {
					if (txsIndex == -1) {
						txsIndex = 0;
					}
					Input.Enabled = false;
				}
				if (IsMouseVisible) {
					IsMouseVisible = false;
				}
				if (txsIndex != -1) {
					DateTime start = DateTime.Now;
					// Each call keeps loading until 40 ms have passed, and the do-while guarantees
					// at least one item per call, so a long list is spread over many frames.
					do {
						if (wavIndex < wav.Count) {
							if (!wav[wavIndex].StartsWith("..\\")) {
								ContentLoad<SoundEffect>(wav[wavIndex]);
							}
							++wavIndex;
						}
						else if (txsIndex < txs.Count) {
							if (!txs[txsIndex].StartsWith("..\\")) {
								ContentLoad<TextureSections>(txs[txsIndex]);
							}
							++txsIndex;
						}
						else {
							// Once both lists are exhausted, the handler unsubscribes before
							// advancing one level, so it never runs again.
							this.DrawEnds -= Preload;
							ChangeLevel(1);
							break;
						}
					} while (DateTime.Now - start < TimeSpan.FromSeconds(0.04));
				}
			};
			return Preload;
		}
		/// <summary>
		/// A one-shot handler that advances one level with FadeDuration forced to zero, then
		/// restores the setting so later transitions fade normally.
		/// </summary>
		System.Action<Microsoft.Xna.Framework.GameTime> Load() {
			System.Action<Microsoft.Xna.Framework.GameTime> Load = null;
			Load = delegate(GameTime gameTime) {
				DrawEnds -= Load;
				float FadeDuration = this.Settings.FadeDuration;
				this.Settings.FadeDuration = 0;
				ChangeLevel(1);
				this.Settings.FadeDuration = FadeDuration;
			};
			return Load;
		}
		System.Action<Microsoft.Xna.Framework.GameTime> LoadAutoloadOnce(System.Func<string, int, bool> CheckAutoloadOnce, string postAutoload) {
			System.Action<Microsoft.Xna.Framework.GameTime> LoadAutoloadOnce = null;
			LoadAutoloadOnce = delegate(GameTime _) {
				DrawEnds -= LoadAutoloadOnce;
				// autoloadOnce is split on whitespace. The text after the "AutoloadOnce" prefix in
				// the first word is the index, falling back to 0, and the second word is the level
				// file. For example, "AutoloadOnce2 intro" gives index 2 and "intro.lvl".
				string autoload = autoloadOnce.Split()[1];
				if (!autoload.EndsWith(".lvl"))
				{
					autoload += ".lvl";
				}
				int index = 0;
				if (!int.TryParse(autoloadOnce.Split()[0].Substring("AutoloadOnce".Length), out index))
				{
					index = 0;
				}
				// The returned bool is ignored; the call is made only for its effect.
				CheckAutoloadOnce(autoload, index);
				int currentLevelIndex = -1;
				int destinationLevelIndex = -1;
				// ChangeLevel takes a relative step, so both positions are needed: current 3 and
				// destination 7 give ChangeLevel(4). If either is not found, nothing changes and
				// postAutoloadOnce stays as it was.
				for (int i = 0; i < levels.Count; i++)
				{
					if (level == levels[i])
					{
						currentLevelIndex = i;
					}
					if (autoload == levels[i] || "..\\" + autoload == levels[i])
					{
						destinationLevelIndex = i;
					}
					if (currentLevelIndex != -1 && destinationLevelIndex != -1)
					{
						ChangeLevel(destinationLevelIndex - currentLevelIndex);
						postAutoloadOnce = postAutoload;
						break;
					}
				}
			};
			return LoadAutoloadOnce;
		}
		/// <summary>
		/// Shows the first entry of soundScope.showMessages. endLevelGUI is set to negative
		/// infinity before each LoadMessageGUI call, and a value of 0 afterwards is what this code
		/// counts as a successful load. The persistent elements stay loaded across calls; they are
		/// retried on each call until one load succeeds.
		/// </summary>
		System.Action NextMessage(SoundScope soundScope, System.Converter<string, bool> LoadMessageGUI) {
			bool persistentMessagesElements = false;
			System.Action NextMessage = null;
			NextMessage = delegate {
				if (soundScope.showMessages.Count > 0) {
					string value;
					{
						this.endLevelGUI = double.NegativeInfinity;
						if (!persistentMessagesElements) {
							persistentMessagesElements = Settings.Assignments.TryGetValue("PersistentMessagesElements", out value) && LoadMessageGUI(value) && this.endLevelGUI == 0;
						}
						// Tiles added after this count are the default and message elements; only
						// they are faded in and out.
						int nonPersistentMessagesElementsStart = DecorativeTile.DecorativeTiles.Count;
						this.endLevelGUI = double.NegativeInfinity;
						bool defaultMessageElements = Settings.Assignments.TryGetValue("DefaultMessageElements", out value) && LoadMessageGUI(value) && this.endLevelGUI == 0;
						this.endLevelGUI = double.NaN;
						// The element file is the second word of the entry. The entry is removed
						// before loading, so a nested NextMessage call sees the following one.
						string currentMessageElementsFile = soundScope.showMessages[0].Split()[1];
						soundScope.showMessages.RemoveAt(0);
						this.endLevelGUI = double.NegativeInfinity;
						if (LoadMessageGUI(currentMessageElementsFile)) {
							if (this.endLevelGUI == 0) {
								this.endLevelGUI = double.NaN;
								// The handler in place now is kept locally and the field is
								// cleared until the message closes.
								System.Action<Button> localEscapePressed = this.EscapePressed;
								this.EscapePressed = null;
								double fadeStart = -1.0;
								bool anyKeyPressed = false;
								// New tiles start fully transparent so they can fade in.
								for (int i = nonPersistentMessagesElementsStart; i < DecorativeTile.DecorativeTiles.Count; i++) {
									DecorativeTile.DecorativeTiles[i].Color = new Color((int)DecorativeTile.DecorativeTiles[i].Color.R, (int)DecorativeTile.DecorativeTiles[i].Color.G, (int)DecorativeTile.DecorativeTiles[i].Color.B, 0);
								}
								System.Action<Microsoft.Xna.Framework.GameTime> PressAnyKey = null;
								// fadeStart -1 means a fade should start on this frame and -2
								// means it has finished. Alpha rises while no key has been pressed
								// and falls afterwards. With FadeDuration 0.5 and 0.25 s elapsed,
								// the fraction is 0.5 and alpha is 127.
								PressAnyKey = delegate(GameTime gameTime) {
									if (fadeStart == -1)
									{
										fadeStart = gameTime.TotalGameTime.TotalSeconds;
									}
									double fadeAmount = Math.Min(1.0, 1.0 / this.Settings.FadeDuration * (gameTime.TotalGameTime.TotalSeconds - fadeStart));
									if (fadeStart != -2.0) {
										for (int j = nonPersistentMessagesElementsStart; j < DecorativeTile.DecorativeTiles.Count; j++) {
											DecorativeTile.DecorativeTiles[j].Color = new Color((int)DecorativeTile.DecorativeTiles[j].Color.R, (int)DecorativeTile.DecorativeTiles[j].Color.G, (int)DecorativeTile.DecorativeTiles[j].Color.B, (byte)(anyKeyPressed ? ((1.0 - fadeAmount) * 255.0) : (fadeAmount * 255.0)));
										}
										
										if (fadeAmount == 1.0) {
											fadeStart = -2.0;
										}
									}
									// Presses are only accepted once the fade-in is complete. A
									// press counts only on an edge, meaning pressed now but not in
									// lastMouseState or lastKeyState, so a key held from earlier
									// does not skip the message. Mouse ids 0, 1 and 2 are left,
									// middle and right.
									if (!anyKeyPressed && fadeStart == -2) {
										for (int id = 0; id < 3; id++) {										
											if ((id == 1 ? Input.Mouse.GetState().MiddleButton : (id == 0 ? Input.Mouse.GetState().LeftButton : Input.Mouse.GetState().RightButton)) == ButtonState.Pressed && (id == 1 ? lastMouseState.MiddleButton : (id == 0 ? lastMouseState.LeftButton : lastMouseState.RightButton)) == ButtonState.Released) {
												anyKeyPressed = true;
												break;
											}
										}
										if (!anyKeyPressed) {
											Keys[] pressedKeys = Input.Keyboard.GetState().GetPressedKeys();
											for (int id = 0; id < pressedKeys.Length; id++) {
												if (!lastKeyState.IsKeyDown(pressedKeys[id])) {
													anyKeyPressed = true;
													break;
												}
											}
										}
										if (anyKeyPressed)
										{
											// Resetting to -1 starts the fade-out on the next
											// frame.
											fadeStart = -1;
										}
									}
									// After the fade-out, the handler removes itself. If more
									// messages remain, the escape handlers close the current
									// elements and the next message opens at once. Otherwise the
									// close happens inside Fade, and messagesPresent is cleared
									// there.
									if (anyKeyPressed && fadeStart == -2) {
										DrawEnds -= PressAnyKey;
										if (localEscapePressed != null) {
											if (soundScope.showMessages.Count > 0) {
												localEscapePressed(null);
												if (defaultMessageElements) {
													EscapePressed(null);
												}
												NextMessage();
												return;
											}
											Fade(delegate {
												localEscapePressed(null);
												
												if (defaultMessageElements) {
													EscapePressed(null);
												}
												if (persistentMessagesElements) {
													EscapePressed(null);
												}
												soundScope.messagesPresent = false;
											});

										}
									}
								};
								this.DrawEnds += PressAnyKey;
							}
						}
						else if (soundScope.showMessages.Count > 0) {
							NextMessage();
						}
						else {
							Fade(delegate {
								if (this.EscapePressed != null) {
									if (defaultMessageElements) {
										EscapePressed(null);
									}
									if (persistentMessagesElements) {
										EscapePressed(null);
									}
								}
								soundScope.messagesPresent = false;
							});
							
						}
					}
					// endLevelGUI is left at NaN after every call.
					this.endLevelGUI = double.NaN;
				}
			};
			return NextMessage;
		}
		/// <summary>
		/// Animates the mover icon from its current position to nextPosition on UpdateEnds, and
		/// pauses while messages are shown. The particle spawn and the final snap both read
		/// positionOffsetAndLayer.Value, so it must have a value by then.
		/// </summary>
		System.Action<Microsoft.Xna.Framework.GameTime> Move(SoundScope soundScope, GroupsDescription.MoveDescription.Mover mover, Vector3? positionOffsetAndLayer, Vector2 nextPosition) {
			// cache initial values
			Vector3 lastPositionAndLayer = new Vector3(mover.Icon.Position.X, mover.Icon.Position.Y, mover.Icon.Layer);
			string particle = soundScope.MoveDescription.Particle;
			int layer = mover.Icon.Layer;
			System.Action<Microsoft.Xna.Framework.GameTime> Move = null;
			Move = delegate(Microsoft.Xna.Framework.GameTime gameTime) {
				if (!soundScope.messagesPresent) {
					// A negative ParticleStartTime marks the timings as still relative, and the
					// first run converts them to absolute time, with negative infinity treated as
					// 0. For example, at time 10 with values -0.2, 0.1 and 0.5, the particle
					// appears at 10.2 and the move runs from 10.1 to 10.6.
					if (soundScope.MoveDescription.ParticleStartTime < 0) {
						if (double.IsNegativeInfinity(soundScope.MoveDescription.ParticleStartTime)) {
							soundScope.MoveDescription.ParticleStartTime = 0;
						}
						soundScope.MoveDescription.ParticleStartTime = gameTime.TotalGameTime.TotalSeconds - soundScope.MoveDescription.ParticleStartTime;
						soundScope.MoveDescription.MoveStartTime += gameTime.TotalGameTime.TotalSeconds;
						soundScope.MoveDescription.MoveTime += soundScope.MoveDescription.MoveStartTime;
					}
					// show particle
					if (gameTime.TotalGameTime.TotalSeconds >= soundScope.MoveDescription.ParticleStartTime) {
						// The particle is created once, at the destination minus the offset and on
						// the icon's original layer. Nulling the string marks it as done.
						if (particle != null) {
							DecorativeTile decorativeTile = new DecorativeTile(particle);
							decorativeTile.Position = nextPosition - new Vector2(positionOffsetAndLayer.Value.X, positionOffsetAndLayer.Value.Y);
							decorativeTile.Layer = layer;
							particle = null;
						}
					}
					// stop the mover
					if (gameTime.TotalGameTime.TotalSeconds >= soundScope.MoveDescription.MoveTime) {
						mover.Icon.Position = nextPosition;
						mover.Icon.Layer = (int)positionOffsetAndLayer.Value.Z;
						// The handler only unsubscribes after the particle has appeared, so a
						// particle timed after the move's end still gets shown.
						if (particle == null) {
							this.UpdateEnds -= Move;
						}
					}
					else if (gameTime.TotalGameTime.TotalSeconds >= soundScope.MoveDescription.MoveStartTime) {
						// scale is the fraction of the move elapsed; at 10.35 in the example it is
						// 0.5. The layer switches once the icon is past the halfway point.
						float scale = (float)((gameTime.TotalGameTime.TotalSeconds - soundScope.MoveDescription.MoveStartTime) / (soundScope.MoveDescription.MoveTime - soundScope.MoveDescription.MoveStartTime));
						// position interpolate
						mover.Icon.Position = new Vector2(lastPositionAndLayer.X, lastPositionAndLayer.Y) + scale * (nextPosition - new Vector2(lastPositionAndLayer.X, lastPositionAndLayer.Y));
						if (scale > 0.5f && mover.Icon.Layer != (int)positionOffsetAndLayer.Value.Z) {
							mover.Icon.Layer = (int)positionOffsetAndLayer.Value.Z;
						}
					}
				}
			};
			return Move;
		}
		System.Action<Microsoft.Xna.Framework.GameTime> EndLevel() {
			int count = 0;
			System.Action<Microsoft.Xna.Framework.GameTime> EndLevel = null;
			EndLevel = delegate(GameTime gT) {
				// Acts on the first call only. If endLevelGUI is NaN, it just unsubscribes.
				// Otherwise a win goes to GroupedLevelWon, or advances one level if no handler is
				// set, and any other result reloads the current level with restarting set.
				if (count-- == 0) {
					DrawEnds -= EndLevel;
					if (!double.IsNaN(endLevelGUI)) {
						Input.Enabled = true;
						endLevelGUI = double.NaN;
						if (Result == Results.Won) {
							if (GroupedLevelWon != null) {
								GroupedLevelWon(Result);
							}
							else {
								ChangeLevel(1);
							}	
						}
						else {
							restarting = true;
							ChangeLevel(0);
						}
					}
				}
			};
			return EndLevel;
		}
		
		
		System.Action<Microsoft.Xna.Framework.GameTime> DisposePicked(Particle picked) {
			int count = 0;
			System.Action<Microsoft.Xna.Framework.GameTime> DisposePicked = null;
			// The particle is disposed on the third call, counting 0, 1 and 2, after which the
			// handler unsubscribes.
			DisposePicked = delegate {if (count++ == 2) {
					picked.Dispose();
					picked = null;
					this.DrawEnds -= DisposePicked;
				}
			};
			return DisposePicked;
		}

		System.Action<Microsoft.Xna.Framework.GameTime> ShowEndLevelGUI(List<Button> disabled, int delta) {
			System.Action<Microsoft.Xna.Framework.GameTime> ShowEndLevelGUI = null;
			ShowEndLevelGUI = delegate(Microsoft.Xna.Framework.GameTime gameTime) {
				// NaN means the end GUI is not shown. The speed buttons are unlocked, the disabled
				// buttons are re-enabled, unvisited restart and replay buttons are marked Unknown,
				// and the handler removes itself.
				if (double.IsNaN(endLevelGUI))
				{
					foreach (Button speedButton in this.speedButtons)
					{
						GroupsDescription.LevelState[] speedButtonStates;
						this.buttonStates.TryGetValue(speedButton, out speedButtonStates);
						if (speedButtonStates != null && speedButtonStates.Length > 0 && speedButtonStates[0] == GroupsDescription.LevelState.Locked)
						{
							speedButtonStates[0] = GroupsDescription.LevelState.Unvisited;
						}
					}
					foreach (Button button in disabled)
					{
						button.Enabled = true;
					}
					if (this.restart != null)
					{
						GroupsDescription.LevelState[] restartStates;
						this.buttonStates.TryGetValue(this.restart, out restartStates);
						if (restartStates != null && restartStates.Length > 0 && restartStates[0] == GroupsDescription.LevelState.Unvisited)
						{
							restartStates[0] = GroupsDescription.LevelState.Unknown;
						}
					}
					if (this.replayBack != null)
					{
						GroupsDescription.LevelState[] replayBackStates;
						this.buttonStates.TryGetValue(this.replayBack, out replayBackStates);
						if (replayBackStates != null && replayBackStates.Length > 0 && replayBackStates[0] == GroupsDescription.LevelState.Unvisited)
						{
							replayBackStates[0] = GroupsDescription.LevelState.Unknown;
						}
					}
					this.DrawEnds -= ShowEndLevelGUI;
					return;
				}
				// A non-negative value is a countdown in seconds, reduced by each frame's elapsed
				// time. Negative values other than NaN leave the handler waiting.
				if (endLevelGUI >= 0)
				{
					endLevelGUI -= gameTime.ElapsedGameTime.TotalSeconds;
					if (endLevelGUI < 0)
					{
						foreach (Button button in disabled)
						{
							button.Enabled = true;
						}
						// The end GUI is loaded additively onto the current level, and the level
						// name is saved and restored around the ChangeLevel call.
						string saveLevel = level;
						LoadAdditiveTo = level;
						int endLevelGUIElementsStart = DecorativeTile.DecorativeTiles.Count;
						ChangeLevel(delta);
						LoadAdditiveTo = null;
						level = saveLevel;
						if (Result == Results.Lost && restart != null)
						{
							restart.Enabled = true;
						}
						double fadeStart = -1;
						for (int i = endLevelGUIElementsStart; i < DecorativeTile.DecorativeTiles.Count; i++)
						{
							// While a replay is viewed, each new tile's visibility is flipped;
							// otherwise it is shown. Alpha starts at 0 for the fade-in.
							DecorativeTile.DecorativeTiles[i].Visible = (viewingReplay ? !DecorativeTile.DecorativeTiles[i].Visible : true);
							DecorativeTile.DecorativeTiles[i].Color = new Color((int)DecorativeTile.DecorativeTiles[i].Color.R, (int)DecorativeTile.DecorativeTiles[i].Color.G, (int)DecorativeTile.DecorativeTiles[i].Color.B, 0);
						}
						Action<GameTime> FadeIn = null;
						FadeIn = (gT) => {
							if (fadeStart == -1)
							{
								fadeStart = gT.TotalGameTime.TotalSeconds;
							}
							// This uses the same fraction formula as the message fade, and the
							// handler removes itself once alpha reaches full.
							double FadeAmount = Math.Min(1.0, 1.0 / Settings.FadeDuration * (gT.TotalGameTime.TotalSeconds - fadeStart));
							for (int j = endLevelGUIElementsStart; j < DecorativeTile.DecorativeTiles.Count; j++)
							{
								DecorativeTile.DecorativeTiles[j].Color = new Color((int)DecorativeTile.DecorativeTiles[j].Color.R, (int)DecorativeTile.DecorativeTiles[j].Color.G, (int)DecorativeTile.DecorativeTiles[j].Color.B, (byte)((FadeAmount) * 255.0));
							}

							if (FadeAmount == 1.0) {
								DrawEnds -= FadeIn;
							}
						};
						DrawEnds += FadeIn;
						this.DrawEnds -= ShowEndLevelGUI;
					}
				}
			};
			return ShowEndLevelGUI;
		}
	}
}
