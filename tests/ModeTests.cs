/*
 * Plays small maps in each game mode and checks wins and losses. Maps are written as level text
 * with "; " between lines and loaded through LevelTests.Load, whose returned centring offset is
 * kept so orders can be placed by map coordinates. Run steps the simulation without frames, while
 * the time limit and story tests run whole frames because they depend on time passing and key
 * input.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Game
{
	[Collection("Game")]
	public class ModeTests
	{
		static GameApp Game { get { return GameFixture.Game; } }

		Vector2 offset;

		void Load(string level)
		{
			// The final newline ends the last setting line; "; ; " in a level gives the blank line
			// between tiles and settings.
			offset = LevelTests.Load(level.Replace("; ", "\n") + "\n");
		}

		static GameApp.Results Run(int steps)
		{
			// Stops at the first result, so it returns the result that ended the run, or None
			// after the given steps.
			for (int i = 0; i < steps && Game.Result == GameApp.Results.None; i++) Game.DoSimulationStep();
			return Game.Result;
		}

		/// <summary>
		/// A row x 0 to 4 with one cell off it at (2, 1), and the robot at the left end facing
		/// right.
		/// </summary>
		const string Branch = "Floor 0 0; Floor 1 0; Floor 2 0; Floor 3 0; Floor 4 0; Floor 2 1; Robot_Right 0 0; ";

		[Fact]
		public void InReverseTheItemsArePlacedFirstAndEveryOrderMustBeTaken()
		{
			Load(Branch + "TurnRight 2 0; Exit 2 2; Money 11 -7; ; GameMode Reverse");
			// In Reverse mode an item such as Money can be dragged, while an order such as
			// TurnRight cannot.
			Assert.True((bool)Game.Call("IsDraggable", Tile.Tiles.First(t => t.Name == "Money").GetType()));
			Assert.False((bool)Game.Call("IsDraggable", typeof(TurnRight)));
			Player.Place("Money", offset + new Vector2(1, 0));
			Assert.Equal(GameApp.Results.Won, Run(10));

			Load(Branch + "TurnRight 2 0; TurnLeft 4 0; Exit 2 2; ; GameMode Reverse"); // an order left behind
			Assert.Equal(GameApp.Results.Lost, Run(10));
		}

		[Fact]
		public void InPathfinderTheWinningConditionWinsAndAHeldOrderAtTheExitLoses()
		{
			Load(Branch + "Floor 2 2; Money 2 2; Diversion_Down 11 -7; ; GameMode Pathfinder; WinningCondition NoMoney");
			Player.Place("Diversion_Down", offset + new Vector2(2, 0));
			Assert.Equal(GameApp.Results.Won, Run(10));

			Load("Floor 0 0; Floor 1 0; Floor 2 0; Floor 3 0; Lizard_Right 0 0; Crate 3 0; DestroyCrate 11 -7; ; GameMode Pathfinder; WinningCondition NoCrates");
			Player.Place("DestroyCrate", offset + new Vector2(1, 0));
			Assert.Equal(GameApp.Results.Won, Run(10));

			Load("Floor 0 0; Floor 1 0; Floor 2 0; Robot_Right 0 0; Exit 2 0; Crate 9 9; TurnLeft 11 -7; ; GameMode Pathfinder; WinningCondition NoCrates");
			Player.Place("TurnLeft", offset + new Vector2(1, 0));
			Assert.Equal(GameApp.Results.Lost, Run(10));
		}

		[Fact]
		public void TheTimeLimitRunsOutAndLoses()
		{
			Load("Floor 0 0; Floor 1 0; Floor 2 0; Robot_Right 0 0; ; GameMode Default; TimeLimit 0.5; DefaultSpeed 10");
			Game.Call("Start", (Button)null);
			// At 10 steps a second, up to 120 frames are run until the 0.5 second limit ends the
			// level.
			for (int i = 0; i < 120 && Game.Result == GameApp.Results.None; i++) Game.RunOneFrame();
			Assert.Equal(GameApp.Results.Lost, Game.Result);
			Assert.Equal(0f, Game.Get<float>("timeLimit"));
		}

		[Fact]
		public void AKeyShowsTheWholePageAndThenTurnsIt()
		{
			GuiTests.Open("Levels\\03_Modes\\05_Story.lvl");
			// Finds the story box's text display among the targets of the game's private DrawEnds
			// delegate, by type name and its tile's name.
			var display = ((Delegate)typeof(Game).GetField("DrawEnds", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game)).GetInvocationList()
				.Select(d => d.Target).First(target => target != null && target.GetType().Name == "TextDisplayScope" && target.Get<DecorativeTile>("decorativeTile").Name.EndsWith("\\StoryBox"));
			for (int i = 0; i < 6; i++) Game.RunOneFrame(); // the first characters typed
			Player.Hold(Keys.Space); // the whole page at once
			Player.Hold();
			Assert.Equal(0, display.Get<int>("currentPage"));
			// The current line equals the first page's line count, so the whole page is shown.
			Assert.Equal(display.Get<System.Collections.Generic.List<System.Collections.Generic.List<string>>>("pages")[0].Count, display.Get<int>("currentLine"));
			Player.Hold(Keys.Space); // the story fits one page: on to the next text
			Player.Hold();
			Assert.Equal(1, display.Get<object>("levelScope").Get<int>("currentTextDisplayRank"));

			GuiTests.Open("Test\\Story.lvl"); // a story that leads to a group of levels, no spot of the menu
			for (int i = 0; i < 5 && !GuiTests.Controls.Any(c => c.Text == "01 Start"); i++) // the whole page, then on
			{
				Player.Hold(Keys.Space);
				Player.Hold();
			}
			Assert.True(GuiTests.Control("01 Start").Visible);
		}

		[Fact]
		public void TheTutorialRefusesADropOutsideItsCell()
		{
			Game.Set("GroupedLevelWon", null); // opened as at the start, from no spot of the menu
			GuiTests.Open("Levels\\03_Modes\\06_Tutorial.lvl");
			Game.RunOneFrame();
			Player.Hold(Keys.Space); // past the first page
			Player.Hold();
			Game.RunOneFrame();
			// The tutorial's current step asks for a drop at (0, -1).
			Assert.Equal(new Vector2(0, -1), Game.Get<Vector2>("tutorial"));
			Assert.Null(Game.Preloading); // the text of the step loaded, the loading state is back
			// Drags the same TurnRight first to (-1, -1), then to (0, -1); only the cell of the
			// tutorial step takes it.
			foreach (var cell in new[] { new Vector2(-1, -1), new Vector2(0, -1) })
				Player.Drag(Tile.Tiles.First(t => t.Name == "TurnRight"), cell);
			Assert.DoesNotContain(Tile.Tiles, t => t.Name == "TurnRight" && t.CurrentPosition == new Vector2(-1, -1));
			Assert.Contains(Tile.Tiles, t => t.Name == "TurnRight" && t.CurrentPosition == new Vector2(0, -1));
			GuiTests.Push(GuiTests.Control("Leave"));
			Assert.Equal("Levels\\000_Main.lvl", Game.Get<string>("level"));
		}
	}
}
