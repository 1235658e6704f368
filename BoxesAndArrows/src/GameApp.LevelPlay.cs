using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Game
{
	public partial class GameApp : Game
	{
		private sealed partial class TextDisplayScope
		{
			public MenuScope menu;
			public SoundScope soundScope;
			public LevelScope levelScope;
			public StateScope stateScope;
			public ControlStyleScope style;
			public LevelButtonScope levelButtonScope;
			public DecorativeTile decorativeTile;
			public DecorativeTile checkedFirst;
			public DecorativeTile textPlacementWidthHeight;
			public int rank;
			public List<List<string>> pages;
			public Vector2 leftTopBorder;
			public List<DecorativeTile> rankDecorativeTiles;
			public SpriteFont _font;
			public Color _textColor;
			public Vector2 _textScale;
			public int currentPage;
			public int currentLine;
			public int currentCharacter;
			public int lastTextDisplayRank;
			public double secondsSinceCharacters;
			public bool detach;
			public Action<GameTime> ShowText;
			public KeyboardState lastKeyState;
			public MouseState lastMouseState;
		}

		/// <summary>
		/// The result of the level; setting Won or Lost starts the end-of-level countdown, after which the overlay of the result is shown.
		/// </summary>
		public Results Result
		{
			get { return _result; }
			set
			{
				_result = value;
				if (value != Results.None)
					Simulating = false; // the steps and the solution stay as they were when the level ended
				// Only a win outside replay viewing marks the level for saving a replay.
				if (value == Results.Won && !viewingReplay)
					saveReplayForLevel = level;
				// NaN means no end-of-level countdown is pending. The branch below starts one only
				// from NaN, so a second non-None result before a reset to None changes nothing
				// here.
				if (value == Results.None)
					endLevelGUI = double.NaN;
				else if (double.IsNaN(endLevelGUI) && !editorLaunched)
				{
					// The overlay is a level named after the result, e.g. Won.lvl. It is looked up
					// both with and without the "..\" prefix that list entries may carry.
					int overlay = levels.IndexOf("Levels\\_000_Menu\\Ingame\\" + value + ".lvl"), current = levels.IndexOf(level);
					if (overlay == -1)
						overlay = levels.IndexOf("..\\Levels\\_000_Menu\\Ingame\\" + value + ".lvl");
					// If either the overlay level or the current level is not in the list, the
					// countdown is 0 and nothing more is set up. endLevelGUI then stays non-NaN
					// until Result goes back to None.
					endLevelGUI = overlay != -1 && current != -1 ? Math.Max(0, Settings.EndLevelLatency) : 0;
					if (overlay == -1 || current == -1)
						return;
					// Only buttons that were enabled before are passed on, so the overlay receives
					// exactly the ones turned off here.
					List<Button> disabled = new List<Button>();
					foreach (Button button in speedButtons)
					{
						GroupsDescription.LevelState[] state;
						if (buttonStates.TryGetValue(button, out state))
							state[0] = GroupsDescription.LevelState.Locked;
						if (button.Enabled)
							disabled.Add(button);
						button.Enabled = false;
					}
					foreach (Button button in new[] { restart, replayBack })
					{
						GroupsDescription.LevelState[] state;
						if (button != null && buttonStates.TryGetValue(button, out state))
							state[0] = GroupsDescription.LevelState.Unvisited;
					}
					// The overlay is given as an offset in levels from the current level; e.g.
					// overlay at 3 and current at 10 gives -7.
					DrawEnds += ShowEndLevelGUI(disabled, overlay - current);
				}
			}
		}

		/// <summary>
		/// Raised after every update, as <see cref="Game.DrawEnds" /> is after every draw.
		/// </summary>
		public event Action<GameTime> UpdateEnds;

		protected override void Update(GameTime gameTime)
		{
			// The base update runs first, so UpdateEnds handlers see this frame's finished state.
			base.Update(gameTime);
			if (UpdateEnds != null)
				UpdateEnds(gameTime);
		}

		private string CurrentContentFolder
		{
			get { return tileContentFolder; }
		}

		private void SetAnimationSpeed(float speed)
		{
			foreach (Tile tile in Tile.Tiles)
				tile.AnimationSpeed = speed;
		}

		private void ShowPicked(string effect, Particle at)
		{
			Particle picked = new Particle(effect, "") { Layer = at.Layer, Position = at.Position };
			picked.ParticleSystem.UsesGameTime = false;
			DrawEnds += DisposePicked(picked);
		}

		/// <summary>
		/// Lets a copy of the order fly back to its place in the order bar (see Draw).
		/// </summary>
		private void PlayPutBackAnimation(Particle order)
		{
			Particle putBack = new Particle(order.Name, order.ContentFolder) { Layer = order.Layer, Position = order.Position, Scale = order.Scale };
			Particle trail = new Particle("DiscardedTrail", "") { Layer = order.Layer, Position = order.Position };
			putBack.ParticleSystem.UsesGameTime = trail.ParticleSystem.UsesGameTime = false;
			// Both particles share one entry, so ClearDraggedOrder(true) disposes them together.
			putBackAnimations.Add(new KeyValuePair<Particle[], Vector2[]>(new[] { putBack, trail }, new[] { new Vector2(Settings.FadeDuration, 0), new Vector2(float.NaN, float.NaN) }));
		}

		/// <summary>
		/// Drops the order being dragged; all: also the orders flying back to the bar.
		/// </summary>
		private void ClearDraggedOrder(bool all)
		{
			foreach (Particle particle in new[] { draggedOrder, cantPlaceDraggedOrder, cantPlaceDraggedOrderBlocked, putBackDraggedOrder, orderFloor })
				if (particle != null)
					particle.Dispose();
			// Nulled after disposing, so a later call does not dispose the same particles again.
			draggedOrder = cantPlaceDraggedOrder = cantPlaceDraggedOrderBlocked = putBackDraggedOrder = orderFloor = null;
			if (all)
			{
				foreach (KeyValuePair<Particle[], Vector2[]> putBackAnimation in putBackAnimations)
					foreach (Particle particle in putBackAnimation.Key)
						particle.Dispose();
				putBackAnimations.Clear();
			}
		}

		/// <summary>
		/// Keeps exactly one order of each always available kind in the order bar.
		/// </summary>
		private void AdjustAlwaysAvailableOrders()
		{
			Dictionary<Type, List<Tile>> kinds = new Dictionary<Type, List<Tile>>();
			foreach (Tile tile in Tile.Tiles)
				if (tile is AlwaysAvailableOrder)
				{
					List<Tile> kind;
					if (!kinds.TryGetValue(tile.GetType(), out kind))
						kinds[tile.GetType()] = kind = new List<Tile>();
					// Off-map tiles go to the front and on-map ones to the back, so kind[0] is
					// off-map whenever any copy of that kind is.
					kind.Insert(IsOnMap(tile.CurrentPosition, tile.Layer) ? kind.Count : 0, tile);
				}
			foreach (List<Tile> kind in kinds.Values)
			{
				// All copies are on the map, so a new one is made off the map through reflection.
				// Every such type needs a (Vector2, string) constructor, or GetConstructor returns
				// null and Invoke throws.
				if (IsOnMap(kind[0].CurrentPosition, kind[0].Layer))
					kind[0].GetType().GetConstructor(new Type[] { typeof(Vector2), typeof(string) }).Invoke(new object[] { OFFMAPPOSITION, kind[0].ContentFolder });
				// Extra off-map copies after the first are disposed; e.g. [off, off, off, on]
				// disposes indices 1 and 2.
				for (int i = 1; i < kind.Count && !IsOnMap(kind[i].CurrentPosition, kind[i].Layer); i++)
					kind[i].Dispose();
			}
		}

		/// <summary>
		/// Fades the screen to black, calls then, and fades back.
		/// </summary>
		private void Fade(Action then)
		{
			Sprite fade = new Sprite(ContentLoad<TextureSections>("Black")) { Layer = FADE };
			CoverScreen(fade);
			// If a fade already covers the screen, this one starts fully black, so the screen does
			// not flash between them.
			double time = black != null ? 1 : 0;
			black = fade;
			fade.Color = new Color(Color.White, (float)time);
			Action<GameTime> fading = null;
			fading = gameTime =>
			{
				// time runs from 0 to 1 while darkening and from 1 to 2 while brightening; e.g.
				// FadeDuration 0.5 at 60 frames a second adds 1/30 per frame. With FadeDuration 0
				// or less, each frame adds a whole 1.
				time += Settings.FadeDuration > 0 ? gameTime.ElapsedGameTime.TotalSeconds / Settings.FadeDuration : 1;
				if (then != null && time >= 1)
				{
					// then is cleared before the call so it runs at most once. time is clamped to
					// 1 so the fade back lasts a full duration even if the frame overshot.
					Action action = then;
					then = null;
					time = 1;
					action();
				}
				fade.Color = new Color(Color.White, (float)Math.Min(time, 2 - time));
				if (time >= 2)
				{
					DrawEnds -= fading;
					// black is cleared only if no later fade has replaced it.
					if (black == fade)
						black = null;
					fade.Dispose();
				}
			};
			DrawEnds += fading;
		}

		private Stream OpenLevelStorageStream(string level, FileMode mode)
		{
			// Paths with and without the "..\" prefix map to the same storage name.
			return OpenStorageStream(Slot + (level.StartsWith("..\\") ? level.Substring("..\\".Length) : level), mode);
		}

		/// <summary>
		/// Places and takes back the orders that the order history holds for this step.
		/// </summary>
		private void PlaceOrders()
		{
			foreach (string order in OrderHistory.Orders)
			{
				// An entry is "step name x y", and a fifth word marks a take-back. Only entries of
				// the current step apply.
				string[] words = order.Split();
				if (int.Parse(words[0]) != steps)
					continue;
				// Invariant culture, so coordinates parse the same under any locale.
				Vector2 cell = new Vector2(float.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture));
				bool reset = words.Length > 4;
				// A placement moves one off-map tile of that name to the cell. A take-back moves
				// the one on the map at that cell off it. The break keeps each entry to one tile.
				foreach (Tile tile in Tile.Tiles)
					if (tile.Name == words[1] && IsOnMap(tile.CurrentPosition, tile.Layer) == reset && (!reset || tile.CurrentPosition == cell))
					{
						tile.CurrentPosition = reset ? OFFMAPPOSITION : cell;
						tile.Layer = MAP;
						tile.Visible = true;
						break;
					}
			}
			// Restores one off-map copy of each always available kind after placements have used
			// them.
			AdjustAlwaysAvailableOrders();
		}

		private void EndLevel(bool restart, GameTime gameTime)
		{
			EndLevel()(gameTime);
		}

		/// <summary>
		/// Brings the world back to the previous recorded step (full: to the start); the player may then go forward again.
		/// </summary>
		private void ReplayStepBack(bool full)
		{
			// EscapePressed is raised first while the end-of-level countdown is pending with
			// exactly one additive load.
			if (!double.IsNaN(endLevelGUI) && LoadAdditiveCount == 1 && EscapePressed != null)
				EscapePressed(null);
			// Keeps the furthest step reached, so a full step forward can return to it.
			lastReplaySteps = Math.Max(lastReplaySteps, steps);
			ReplayStep(full ? 0 : steps - 1);
		}

		/// <summary>
		/// Brings the world to the next step of the recorded orders (full: to the last).
		/// </summary>
		private void ReplayStepForward(bool full)
		{
			ReplayStep(full ? lastReplaySteps : steps + 1);
		}

		/// <summary>
		/// Restores the latest recorded world not after target and plays the order history on from it up to target.
		/// </summary>
		private void ReplayStep(int target)
		{
			if (GameState == GameStates.Resume)
				Start(null);
			IsControlled = false;
			Result = Results.None;
			// int.MinValue means nothing at or before target was recorded, and the world is left
			// unchanged.
			int recorded = StateBuffer.Instance.Latest(target);
			if (recorded == int.MinValue)
				return;
			tileContentFolder = StateBuffer.Instance.Restore(recorded);
			// A negative recorded index clamps steps to 0, and the orders of step 0 are then
			// placed on the restored world.
			steps = Math.Max(recorded, 0);
			if (recorded < 0)
				PlaceOrders();
			// Sounds stay paused while steps are replayed, and the previous pause setting is
			// restored afterwards.
			bool pause = AudibleSortedSpriteBatch.Sounds.Pause;
			AudibleSortedSpriteBatch.Sounds.Pause = true;
			// Each step is recorded before it is simulated, so later replays can restore from it.
			// A result ends the replay early.
			while (steps < target && Result == Results.None)
			{
				StateBuffer.Instance.Record(steps, tileContentFolder);
				DoSimulationStep();
				PlaceOrders();
			}
			AudibleSortedSpriteBatch.Sounds.Pause = pause;
			// Positions snap to their simulated cells and animation speed is 0, so nothing tweens
			// after the jump.
			foreach (Tile tile in Tile.Tiles)
				tile.Position = tile.CurrentPosition;
			SetAnimationSpeed(0);
		}
	}
}
