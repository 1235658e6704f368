using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace Game
{
	[Collection("Game")]
	public class RuleTests
	{
		static GameApp Game { get { return GameFixture.Game; } }

		Vector2 offset;

		void Load(string level)
		{
			// A blank line ends the map, and the default mode follows.
			offset = LevelTests.Load(level.Replace("; ", "\n") + "\n\nGameMode Default\n");
		}

		static void Steps(int count)
		{
			for (int i = 0; i < count; i++) Game.DoSimulationStep();
		}

		// The player drops an order of the stock on a cell of the map.
		void Place(string order, float x, float y)
		{
			Player.Place(order, offset + new Vector2(x, y));
		}

		Vector2 Where(string name)
		{
			// The name must occur exactly once. The place is given back in the coordinates of the
			// level text.
			return Tile.Tiles.Single(tile => tile.Name == name).CurrentPosition - offset;
		}

		bool Has(string name, float x, float y)
		{
			// A tile at the cell counts only while Tile.Tiles still contains it.
			return Tile.Tiles[offset + new Vector2(x, y)].Any(tile => tile.Name == name && Tile.Tiles.Contains(tile));
		}

		/// <summary>
		/// Floors from (0, 0) to (4, 0): a straight row with a dead end at each end.
		/// </summary>
		const string Row = "Floor 0 0; Floor 1 0; Floor 2 0; Floor 3 0; Floor 4 0";

		[Fact]
		public void CharactersGoStraightTakeTheOnlyOpenSideTurnBackAtDeadEndsAndTurnAsOrdered()
		{
			Load("Floor 0 0; Floor 1 0; Floor 2 0; Floor 2 1; Robot_Right 0 0");
			Steps(3); // the corner: the only open side
			Assert.Equal(new Vector2(2, 1), Where("Robot_Right"));
			Steps(1); // a dead end: back
			Assert.Equal(new Vector2(2, 0), Where("Robot_Right"));

			// a cross; a turn is kept until a junction lets it be made
			Load("Floor 0 1; Floor 1 1; Floor 2 1; Floor 3 1; Floor 4 1; Floor 3 0; Floor 3 2; Robot_Right 0 1; TurnLeft 11 -7; TurnAround 11 -7");
			// The order lies on (1, 1), which the robot passes before the junction at (3, 1).
			Place("TurnLeft", 1, 1);
			Steps(4); // takes it on (1,1), keeps it to the junction
			Assert.Equal(new Vector2(3, 0), Where("Robot_Right"));
			Load("Floor 0 1; Floor 1 1; Floor 2 1; Floor 3 1; Robot_Right 0 1; TurnAround 11 -7");
			Place("TurnAround", 2, 1);
			Steps(3);
			Assert.Equal(new Vector2(1, 1), Where("Robot_Right"));
		}

		[Fact]
		public void EnableHandsTheMovesToAnotherSpecies()
		{
			Load(Row + "; Floor 0 2; Floor 1 2; Floor 2 2; Floor 3 2; Robot_Right 0 0; Lizard_Right 0 2; EnableLizard 11 -7");
			Assert.Equal(typeof(Robot), Character.Active);
			Place("EnableLizard", 1, 0);
			// One step brings the robot to the order on (1, 0); the lizard makes two, from (0, 2)
			// to (2, 2), while the robot stays still.
			Steps(3);
			Assert.Equal(typeof(Lizard), Character.Active);
			Assert.Equal(new Vector2(1, 0), Where("Robot_Right"));
			Assert.Equal(new Vector2(2, 2), Where("Lizard_Right"));
		}

		[Fact]
		public void EnableFurEggHandsTheMovesToAFurEgg()
		{
			Load(Row + "; Floor 0 2; Floor 1 2; Floor 2 2; Floor 3 2; Robot_Right 0 0; FurEgg_Right 0 2; EnableFurEgg 11 -7");
			Place("EnableFurEgg", 1, 0);
			Steps(3);
			Assert.Equal(typeof(FurEgg), Character.Active);
			Assert.Equal(new Vector2(1, 0), Where("Robot_Right"));
			Assert.Equal(new Vector2(2, 2), Where("FurEgg_Right"));
		}

		[Fact]
		public void BlockTileLeavesABlockedTileBehindTheLizard()
		{
			Load(Row + "; Lizard_Right 0 0; BlockTile 11 -7");
			Place("BlockTile", 1, 0);
			Steps(3);
			Assert.True(Has("BlockedTile", 1, 0));
			Steps(5); // back from the end of the row, the blocked cell turns it round again
			Assert.Equal(new Vector2(3, 0), Where("Lizard_Right"));
		}

		[Fact]
		public void EatMushroomsLetsAFurEggEatItsWayThrough()
		{
			Load(Row + "; FurEgg_Right 0 0; Mushrooms 2 0; RegrowingMushrooms 4 0; EatMushrooms 11 -7");
			Place("EatMushrooms", 1, 0);
			Steps(3); // eating takes a step
			Assert.Equal(new Vector2(2, 0), Where("FurEgg_Right"));
			Assert.False(Has("Mushrooms", 2, 0));
			Steps(2); // the order is used up: mushrooms block again
			Assert.Equal(new Vector2(2, 0), Where("FurEgg_Right"));
		}

		[Fact]
		public void DestroyCrateLetsALizardBreakACrate()
		{
			Load(Row + "; Lizard_Right 0 0; Crate 2 0; Floor 3 1; DestroyCrate 11 -7");
			Place("DestroyCrate", 1, 0);
			Steps(2); // breaking it takes a step
			Assert.False(Has("Crate", 2, 0));
			Assert.Equal(new Vector2(1, 0), Where("Lizard_Right"));
			Steps(1);
			Assert.Equal(new Vector2(2, 0), Where("Lizard_Right"));
		}

		[Fact]
		public void OrderResetDropsTheHeldOrderAndADiversionForcesTheWay()
		{
			Load(Row + "; Floor 4 1; Floor 4 -1; Robot_Right 0 0; OrderReset 2 0; TurnRight 11 -7");
			Place("TurnRight", 1, 0);
			Steps(5); // without the order, the T at the end sends it back
			Assert.Equal(new Vector2(3, 0), Where("Robot_Right"));
			Load(Row + "; Floor 2 1; Floor 2 -1; Robot_Right 0 0; Diversion_Up 2 0");
			Steps(3);
			// Diversion_Up on (2, 0) sends the robot up at the cross instead of straight on.
			Assert.Equal(new Vector2(2, -1), Where("Robot_Right"));
		}

		[Fact]
		public void CharactersPushCratesAndObstaclesOntoFreeFloor()
		{
			Load(Row + "; Robot_Right 0 0; Crate 1 0; Obstacle 3 0");
			Steps(1);
			Assert.Equal(new Vector2(2, 0), Where("Crate"));
			Steps(1); // the crate would go onto the obstacle: the robot turns back
			Assert.Equal(new Vector2(2, 0), Where("Crate"));
			Assert.Equal(new Vector2(0, 0), Where("Robot_Right"));
		}

		[Fact]
		public void ACratePushedIntoAHoleFillsItAndTheFilledHoleIsCrossed()
		{
			Load(Row + "; Robot_Right 0 0; Crate 1 0; Hole 3 0");
			Steps(3); // pushed onto the hole, it falls in on the next step
			Assert.False(Has("Crate", 3, 0));
			Assert.True(Has("CrateInHole", 3, 0));
			Steps(1); // over the filled hole to the end of the row
			Assert.Equal(new Vector2(4, 0), Where("Robot_Right"));
			Assert.Equal(GameApp.Results.None, Game.Result);

			// The trailing 0 is the group of the hole. The crate fills it, and the robot reaches
			// the exit on (5, 0) in six steps.
			Load(Row + "; Floor 5 0; Robot_Right 0 0; Crate 1 0; HoleOpen 3 0 0; Exit 5 0");
			Steps(6);
			Assert.True(Has("CrateInHoleOpen", 3, 0));
			Assert.Equal(GameApp.Results.Won, Game.Result);
		}

		[Fact]
		public void MoneyIsTaken()
		{
			Load(Row + "; Robot_Right 0 0; Money 2 0");
			Steps(3); // taking it takes a step
			Assert.False(Has("Money", 2, 0));
			Assert.Equal(new Vector2(2, 0), Where("Robot_Right"));
		}

		[Fact]
		public void HolesAndDeadlyGatesSwallowButGatesLetTheirSpeciesPass()
		{
			// Two gates of the robot's own species lie on its way, then a hole.
			Load(Row + "; Robot_Right 0 0; GateRobotB 1 0; GateRobotD 2 0; Hole 3 0");
			Steps(2);
			Assert.Equal(new Vector2(2, 0), Where("Robot_Right")); // through its own gates
			Steps(2);
			Assert.True(Has("RobotInHole_Right", 3, 0));
			Assert.Equal(GameApp.Results.Lost, Game.Result);

			// Two lizards: one facing the robots' gate at (3, 0), one walking down into the other
			// gate at (1, 2).
			Load(Row + "; Lizard_Right 1 0; GateRobotB 3 0; Floor 1 1; Floor 1 2; GateRobotD 1 2; Lizard_Down 1 1");
			Steps(2);
			Assert.Equal(new Vector2(1, 0), Where("Lizard_Right")); // turned back by the robots' gate
			Assert.True(Has("LizardInGateRobotD_Down", 1, 2));
		}

		[Fact]
		public void SwitchesToggleTheDoorsAndHolesOfTheirGroup()
		{
			// The number after the cell is the group. Switch and DoorClosed, given none, act
			// together, while HoleOpen of group 1 stays open.
			Load(Row + "; Robot_Right 0 0; Switch 1 0; DoorClosed 3 0; HoleOpen 2 2 1; Floor 2 1");
			Steps(2);
			Assert.True(Has("SwitchedSwitch", 1, 0));
			Assert.True(Has("DoorOpen", 3, 0));
			Assert.True(Has("HoleOpen", 2, 2)); // another group

			// The crate pushed onto the weight switch of group 2 opens the hole of group 2 in the
			// same step.
			Load(Row + "; Robot_Right 0 0; Crate 1 0; WeightSwitch 2 0 2; HoleClosed 4 0 2");
			Steps(1);
			Assert.True(Has("WeightedWeightSwitch", 2, 0));
			Assert.True(Has("HoleOpen", 4, 0));

			Load(Row + "; Robot_Right 0 0; ToggleSwitch 1 0 3; DoorOpen 4 0 3");
			Steps(2);
			Assert.True(Has("SwitchedToggleSwitch", 1, 0));
			Assert.True(Has("DoorClosed", 4, 0));
			Steps(4); // the closed door sends it back over the switch
			Assert.True(Has("ToggleSwitch", 1, 0));
			Assert.True(Has("DoorOpen", 4, 0));
		}

		[Fact]
		public void TheLastCharacterThroughTheExitWins()
		{
			// The robot and the lizard walk towards the exit on (2, 0) from both sides;
			// EnableLizard stays unused in the stock.
			Load(Row + "; Robot_Right 0 0; Lizard_Left 4 0; Exit 2 0; EnableLizard 11 -7");
			Steps(3);
			Assert.DoesNotContain(Tile.Tiles, tile => tile is Robot);
			Assert.Equal(GameApp.Results.None, Game.Result);
			Assert.Equal(typeof(Lizard), Character.Active); // handed over to the species left
			Steps(2);
			Assert.Equal(GameApp.Results.Won, Game.Result);
		}

		[Fact]
		public void EveryActiveCharacterStuckLoses()
		{
			// On a single floor the robot cannot move, and with no other active character the
			// level is lost.
			Load("Floor 0 0; Robot_Right 0 0");
			Steps(1);
			Assert.Equal(GameApp.Results.Lost, Game.Result);
		}
	}
}
