/*
 * Checks stepping back and forward through a played level and the replay of the kept best
 * solution. World and Colours turn the tiles into sorted strings, so two states compare equal
 * whenever the same tiles stand in the same places, whatever the list order. ReplayStepBack and
 * ReplayStepForward take false for one step and true for all the way.
 */
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace Game
{
	[Collection("Game")]
	public class ReplayTests
	{
		static GameApp Game { get { return GameFixture.Game; } }

		static string World()
		{
			// Characters add their direction and held order, so a state differs even when only
			// those change.
			return string.Join(";", Tile.Tiles.Select(tile => tile.Name + tile.CurrentPosition + (tile is Character ? ((Character)tile).Direction + "" + ((Character)tile).Order : "")).OrderBy(tile => tile));
		}

		static string Colours()
		{
			// Reads each grouped item's private colorSprite animation, the colour it shows.
			return string.Join(";", Tile.Tiles.OfType<GroupedItem>().Select(tile => tile.Name + tile.CurrentPosition + tile.Get<Particle>("colorSprite").Animation).OrderBy(tile => tile));
		}

		static void PlaceTurnRight()
		{
			Player.Place("TurnRight", Tile.Tiles[0].CurrentPosition + new Vector2(2, 0));
		}

		[Fact]
		public void StepBackThenForwardReturnsTheSameWorldAndFullBackTheStart()
		{
			GuiTests.Open("Levels\\Story\\01_Rob\\01_Start.lvl");
			PlaceTurnRight();
			var start = World();
			for (int i = 0; i < 3; i++) Game.DoSimulationStep();
			var third = World();
			Game.Call("ReplayStepBack", false);
			Assert.Equal(2, Game.Get<int>("steps"));
			Assert.NotEqual(third, World());
			Game.Call("ReplayStepForward", false);
			Assert.Equal(third, World());
			Game.Call("ReplayStepBack", true);
			Assert.Equal(0, Game.Get<int>("steps"));
			Assert.Equal(start, World());
			Game.Call("ReplayStepForward", true); // on to the last step reached
			Assert.Equal(third, World());
		}

		[Fact]
		public void StepBackShowsTheGroupColoursAsTheStepWasPlayed()
		{
			GuiTests.Open("Levels\\Story\\02_Rob\\07_Switches.lvl");
			Game.DoSimulationStep(); // on the Switch: the red doors are switched
			var switched = Colours();
			Game.DoSimulationStep();
			Game.Call("ReplayStepBack", false);
			Assert.Equal(switched, Colours());
		}

		[Fact]
		public void TheBestSolutionIsKeptAndItsReplayWins()
		{
			GuiTests.Open("Levels\\Story\\01_Rob\\01_Start.lvl");
			PlaceTurnRight();
			while (Game.Result == GameApp.Results.None) Game.DoSimulationStep();
			Assert.Equal(GameApp.Results.Won, Game.Result);
			var won = Game.Get<int>("steps");
			GuiTests.Push(GuiTests.Control("Restart")); // loading anew keeps the solution
			// The kept solution starts with the winning step count, then the placed TurnRight on
			// its own line.
			Assert.StartsWith(won + "\n0 TurnRight 0 -1", File.ReadAllText(Path.Combine(GameFixture.Storage, "Slot0", "Levels", "Story", "01_Rob", "01_Start.lvl")).Replace("\r", ""));

			GuiTests.Push(GuiTests.Control("Replay"));
			// Replay loads the solution with the step count at 0; Start then plays it.
			Assert.True(Game.Get<bool>("viewingReplay"));
			Assert.Equal(0, Game.Get<int>("steps"));
			GuiTests.Push(GuiTests.Control("Start"));
			for (int i = 0; i < 10 && Game.Result == GameApp.Results.None; i++) Game.DoSimulationStep();
			Assert.Equal(GameApp.Results.Won, Game.Result);
		}
	}
}
