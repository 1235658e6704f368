using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace Game
{
	[Collection("Game")]
	public class LevelTests
	{
		static GameApp Game { get { return GameFixture.Game; } }

		// Loads a level text as the game loads a level file (the orders in it are the player's stock, off the map);
		// returns how far the map was moved to be centred.
		internal static Vector2 Load(string level)
		{
			Game.Set("level", "");
			Game.Call("LoadLevel", new StringReader(level), null);
			Game.RunOneFrame();
			// The first line must be "Name x y", and its tile must be Tile.Tiles[0]; the offset is
			// that tile's place less its x and y. Example: Floor 0 0 on a map of x 0..2 lands at
			// -1, giving (-1, 0).
			var first = level.Split(' ', '\n');
			return Tile.Tiles[0].CurrentPosition - new Vector2(float.Parse(first[1]), float.Parse(first[2]));
		}

		static Tile At(string name, float x, float y)
		{
			// Null if no tile of that name is at the cell; throws if there are several.
			return Tile.Tiles[new Vector2(x, y)].SingleOrDefault(tile => tile.Name == name);
		}

		[Fact]
		public void LoadingALevelPlacesEachTileAtItsCellAndTheOrdersInStock()
		{
			Load("Floor 0 0\nFloor 1 0\nFloor 2 0\nRobot_Right 0 0\nExit 2 0\nTurnRight 11 -7\nTurnRight 11 -7\nEnableLizard 11 -7\n\nGameMode Default\nStepsLimit 4\nDefaultSpeed 2\n");
			// the map is centred: x 0..2 becomes -1..1
			Assert.NotNull(At("Robot_Right", -1, 0));
			Assert.NotNull(At("Exit", 1, 0));
			Assert.Equal(new[] { -1f, 0, 1 }, Tile.Tiles.Where(tile => tile is Floor).Select(tile => tile.CurrentPosition.X).Distinct().OrderBy(x => x));
			var stock = Tile.Tiles.Where(tile => tile is Order).ToList();
			Assert.Equal(3, stock.Count);
			Assert.All(stock, order => Assert.Equal(997, order.Layer)); // OFFMAP
			Assert.Equal(GameApp.GameModes.Default, Game.GameMode);
			Assert.Equal(4, Game.Get<int>("stepsLimit"));
			Assert.Equal(2f, Game.SimulationStepsPerSecond);
			Assert.Equal(typeof(Robot), Character.Active);
		}
	}
}
