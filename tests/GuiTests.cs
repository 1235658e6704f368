/*
 * Drives the game's GUI through one shared GameApp: each test loads a level by name, finds
 * controls by text or screen position, pushes buttons by invoking each button's private Push
 * delegate, then runs a frame so the game reacts. Private game members are read, set and called by
 * name through Get, Set and Call, so renaming them breaks these tests without a compile error.
 * State carries over between tests: the progress files in the fixture's storage decide which
 * levels are locked, which is why some tests delete them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Xunit;

namespace Game
{
	/// <summary>
	/// Tests in one xUnit collection run one after another, not in parallel, which these need since
	/// every test drives the same static game.
	/// </summary>
	[Collection("Game")]
	public class GuiTests
	{
		static GameApp Game { get { return GameFixture.Game; } }

		// Loads a level of the content as the program does when it changes level.
		internal static void Open(string level)
		{
			Game.Set("level", level);
			Game.Call("LoadLevel");
			Game.RunOneFrame();
		}

		/// <summary>
		/// Read anew on each use, so it lists the controls of the level now loaded together with
		/// those of any overlay loaded over it.
		/// </summary>
		internal static List<Sprite> Controls { get { return Game.Get<List<Sprite>>("controls"); } }

		internal static Button Control(string text)
		{
			// Takes the last match, which is the overlay's control when it shares its text with
			// one beneath, as the pause menu's Restart does; throws when no control has the text
			// or the match is not a Button.
			return (Button)Controls.Last(control => control.Text == text);
		}

		// A click on the button, as Button.Update raises it.
		internal static void Push(Button button)
		{
			// Runs the button's private Push delegate directly, then one frame so the game acts on
			// it; no mouse position or input is involved.
			var push = (Action<Button>)typeof(Button).GetField("Push", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(button);
			push(button);
			Game.RunOneFrame();
		}

		static void Escape()
		{
			// Calls the game's escape handler with no button, which the tests use to close
			// whatever overlay is open.
			Game.Get<Action<Button>>("EscapePressed")(null);
		}

		static GroupsDescriptionState State(Button button)
		{
			// Looks the button up in the game's buttonStates dictionary, takes element 0 of the
			// value through its GetValue(int) method, then casts that int to the enum below.
			return (GroupsDescriptionState)(int)Game.Get<System.Collections.IDictionary>("buttonStates")[button].GetType().GetMethod("GetValue", new[] { typeof(int) }).Invoke(Game.Get<System.Collections.IDictionary>("buttonStates")[button], new object[] { 0 });
		}

		/// <summary>
		/// Numbered from -3, so Locked is -1, Unvisited 0, Visited 1 and Mastered 4; the 3-bit
		/// numbers in the progress asserts use the same values.
		/// </summary>
		enum GroupsDescriptionState { Unknown = -3, VisitedJokerSet, Locked, Unvisited, Visited, JokerSet, Solved, Mastered }

		[Fact]
		public void TheInGameButtonsStartPauseOpenThePauseMenuRestartAndShowTheLevel()
		{
			Open("Levels\\Story\\01_Rob\\02_Turns.lvl");
			Assert.Equal("02 Turns", Controls.Single(c => c.Position == new Vector2(0, -305)).Text);
			Game.RunOneFrame(); // the display shows what the frame before counted
			// The display at (540, -330) shows the steps taken over the level's limit.
			Assert.Equal("Steps: 0 / 4", Controls.Single(c => c.Position == new Vector2(540, -330)).Text);
			Assert.False(Control("Solve").Visible); // no solution kept yet

			Push(Control("Start"));
			Assert.True(Game.Simulating);
			Assert.EndsWith("Resume", Control("Pause").Texture.Name);
			Push(Control("Pause"));
			Assert.False(Game.Simulating);
			Push(Control("Go on"));

			((Slider)Controls.Single(c => c is Slider)).Value = 0.5f;
			// Slider 0.5 gives 5 steps a second, as 1 gives 10 further down.
			Assert.Equal(5f, Game.SimulationStepsPerSecond);

			Push(Control("Menu")); // the pause menu over the level
			Assert.Equal(1, Game.Get<int>("LoadAdditiveCount"));
			Assert.False(Game.Simulating);
			// First, not Last, picks the in-game Restart beneath the menu, which is disabled while
			// the menu lies over it.
			Assert.False(Controls.First(c => c.Text == "Restart").Enabled);
			Escape();
			Assert.Equal(0, Game.Get<int>("LoadAdditiveCount"));
			Assert.True(Game.Simulating);
			Assert.True(Controls.First(c => c.Text == "Restart").Enabled);

			Game.DoSimulationStep();
			Push(Control("Restart"));
			Assert.Equal(0, Game.Get<int>("steps"));
			Assert.False(Game.Simulating);

			Open("Test\\Level.lvl"); // its help GUI loads a frame over itself
			Assert.Contains(DecorativeTile.DecorativeTiles, tile => tile.Name.EndsWith("\\StoryPicture"));
			// Single checks that the help frame loaded over the level adds no second Start.
			Assert.Single(Controls, c => c.Text == "Start");
		}

		[Fact]
		public void ASpotOpensItsLevelsAndAWinMarksThemSolvedInTheProgressKept()
		{
			Open("Levels\\000_Main.lvl");
			Push(Control("Basics"));
			Assert.Equal(1, Game.Get<int>("LoadAdditiveCount")); // the spot's buttons lie over the menu
			Assert.False(Control("More").Enabled);
			// Locked only while the progress kept in Slot0 has no win here; other tests delete
			// that file for this.
			Assert.Equal(GroupsDescriptionState.Locked, State(Control("02 Turns")));
			Push(Control("02 Turns"));
			Assert.Equal("Levels\\000_Main.lvl", Game.Get<string>("level"));
			Escape();
			Assert.True(Control("More").Enabled);

			Push(Control("Basics"));
			Push(Control("01 Start"));
			Assert.Equal("Levels\\Story\\01_Rob\\01_Start.lvl", Game.Get<string>("level"));
			Player.Place("TurnRight", Tile.Tiles[0].CurrentPosition + new Vector2(2, 0));
			for (int i = 0; i < 10 && Game.Result == GameApp.Results.None; i++) Game.DoSimulationStep();
			Assert.Equal(GameApp.Results.Won, Game.Result);
			// Ends the won level and runs a frame so the menu with the spot is loaded before the
			// asserts.
			Game.Call("EndLevel", false, new GameTime());
			Game.RunOneFrame();

			Assert.Equal("Levels\\000_Main.lvl", Game.Get<string>("level")); // back in the menu, the spot open again
			Assert.Equal(GroupsDescriptionState.Mastered, State(Control("01 Start")));
			Assert.Equal(GroupsDescriptionState.Visited, State(Control("02 Turns")));
			var progress = Path.Combine(GameFixture.Storage, "Slot0", "Progress");
			// 4 + (5 << 12) = 4 + 20480 = 20484: bits 0 to 2 hold Mastered for 01 Start, bits 12
			// to 14 hold 5.
			Assert.StartsWith("Levels\\Story\\01_Rob " + (4 + (5 << 12)), File.ReadAllText(progress)); // 3 bits a level: Mastered, then after the 4 levels End
			Escape(); // the spot opened again closes as the first one did
			Assert.True(Control("More").Enabled);

			Push(Control("Basics"));
			Assert.True(Control("01 Start").Position.Y < Control("02 Turns").Position.Y); // in the order of the first opening
			Push(Control("01 Start"));
			Push(Control("Leave")); // a visit does not lower the state
			Assert.Equal(GroupsDescriptionState.Mastered, State(Control("01 Start")));
			Assert.Equal(GroupsDescriptionState.Visited, State(Control("02 Turns")));
			Assert.StartsWith("Levels\\Story\\01_Rob " + (4 + (5 << 12)), File.ReadAllText(progress));

			// Loading the menu anew rebuilds the states from the progress file alone.
			Open("Levels\\000_Main.lvl"); // as after a restart, from the progress kept
			Push(Control("Basics"));
			Assert.Equal(GroupsDescriptionState.Mastered, State(Control("01 Start")));
		}

		[Fact]
		public void AWinAtTheHighestSpeedKeepsItsStepsWhileTheEndIsShown()
		{
			var progress = Path.Combine(GameFixture.Storage, "Slot0", "Progress");
			var solution = Path.Combine(GameFixture.Storage, "Slot0", "Levels", "Story", "01_Rob", "01_Start.lvl");
			Directory.CreateDirectory(Path.GetDirectoryName(solution));
			File.Delete(progress);
			File.Delete(solution);
			Open("Levels\\000_Main.lvl");
			Push(Control("Basics"));
			Push(Control("01 Start"));
			Player.Place("TurnRight", Tile.Tiles[0].CurrentPosition + new Vector2(2, 0));
			((Slider)Controls.Single(c => c is Slider)).Value = 1; // 10 steps a second
			Push(Control("Start"));
			// Stops at the first result; 5 steps at 10 a second take about 30 of the 300 frames.
			for (int i = 0; i < 300 && Game.Result == GameApp.Results.None; i++) Game.RunOneFrame();
			for (int i = 0; i < 120; i++) Game.RunOneFrame(); // the end of the level shown for two seconds
			// The step count must stay at the win's 5 while the end is shown, though frames kept
			// running.
			Assert.Equal(5, Game.Get<int>("steps"));

			Game.Call("EndLevel", false, new GameTime());
			Game.RunOneFrame();
			Assert.Equal(GroupsDescriptionState.Mastered, State(Control("01 Start")));
			// The solution file's first line is the win's step count; removing \r lets the check
			// pass with either line ending.
			Assert.StartsWith("5\n", File.ReadAllText(solution).Replace("\r", ""));
			File.Delete(progress); // 02 Turns locked again for the other tests
		}

		static void CloseMessage()
		{
			// Space, then Hold with no key, as the tests do after every key press.
			Player.Hold(Microsoft.Xna.Framework.Input.Keys.Space);
			Player.Hold();
			for (int i = 0; i < 10; i++) Game.RunOneFrame(); // the banner fades out
		}

		[Fact]
		public void TheMessageBeforeALevelClosesAloneAndComesAgainAfterARestart()
		{
			Open("Levels\\03_Modes\\04_Time.lvl");
			// The banner needs one more frame after loading before it lies over the level.
			Game.RunOneFrame();
			Assert.Equal(1, Game.Get<int>("LoadAdditiveCount")); // the banner lies over the level and its GUI
			Assert.False(Control("Start").Enabled);
			CloseMessage();
			Assert.Equal(0, Game.Get<int>("LoadAdditiveCount"));
			Assert.DoesNotContain(DecorativeTile.DecorativeTiles, tile => tile.Name.EndsWith("\\NoteBanner"));
			Push(Control("Start"));
			Assert.True(Game.Simulating);
			Push(Control("Restart"));
			Game.RunOneFrame();
			Assert.Equal(1, Game.Get<int>("LoadAdditiveCount")); // a message again
			CloseMessage();
			Assert.DoesNotContain(DecorativeTile.DecorativeTiles, tile => tile.Name.EndsWith("\\NoteBanner"));
			// The Menu button on screen is the one the game keeps in its menu field after the
			// restart.
			Assert.Equal(Game.Get<Button>("menu"), Control("Menu"));
			Assert.True(Control("Menu").Enabled);
		}

		[Fact]
		public void EachSlotKeepsItsOwnIconAndProgress()
		{
			Open("Levels\\000_ChooseSlot.lvl");
			// Slot 3 writes to the Slot2 folder, as Slot 1 maps to Slot0 below.
			Push(Control("Slot 3"));
			Push(Control("Lizard"));
			Assert.Equal("Levels\\000_Main.lvl", Game.Get<string>("level"));
			Assert.Equal("1", File.ReadAllText(Path.Combine(GameFixture.Storage, "Slot2", "Icon")).Trim());
			Push(Control("Basics"));
			Push(Control("01 Start"));
			Push(Control("Leave"));
			// 1 + (5 << 12) = 20481: Visited in the first level's 3 bits, in Slot2's file only.
			Assert.StartsWith("Levels\\Story\\01_Rob " + (1 + (5 << 12)), File.ReadAllText(Path.Combine(GameFixture.Storage, "Slot2", "Progress"))); // Visited

			Open("Levels\\000_ChooseSlot.lvl");
			Push(Control("Slot 1")); // its icon is chosen: on to the menu
			for (int i = 0; i < 3; i++) Game.RunOneFrame();
			Assert.Equal("Levels\\000_Main.lvl", Game.Get<string>("level"));
			Assert.Equal("Slot0\\", Game.Get<string>("Slot"));
		}

		[Fact]
		public void TheModesGroupPlaysItsStoryOnceAndItsButtonPlaysItAgain()
		{
			var progress = Path.Combine(GameFixture.Storage, "Slot0", "Progress");
			Directory.CreateDirectory(Path.GetDirectoryName(progress));
			File.Delete(progress);
			Open("Levels\\000_Main.lvl");
			Push(Control("Modes")); // the first opening plays the story
			Assert.Equal("Levels\\03_Modes\\05_Story.lvl", Game.Get<string>("level"));
			Player.Hold(Microsoft.Xna.Framework.Input.Keys.Escape); // skipped
			Player.Hold();
			Game.RunOneFrame();
			Assert.Equal("Levels\\000_Main.lvl", Game.Get<string>("level"));
			Push(Control("Modes")); // then not
			Assert.Equal("Levels\\000_Main.lvl", Game.Get<string>("level"));
			Push(Control("Story again"));
			Assert.Equal("Levels\\03_Modes\\05_Story.lvl", Game.Get<string>("level"));
			File.Delete(progress);
		}

		[Fact]
		public void TheOptionsSlidersSetTheVolumesAndMenuGoesBack()
		{
			Open("Levels\\_000_Menu\\Options.lvl");
			var music = (Slider)Controls.Single(c => c.Text == "Music");
			music.Value = 0.25f;
			Assert.Equal(0.25f, Game.Get<float>("MusicVolume"));
			((Slider)Controls.Single(c => c.Text == "Sounds")).Value = 0.5f;
			Assert.Equal(0.5f, AudibleSortedSpriteBatch.Sounds.Volume);
			Push(Control("Menu"));
			Assert.Equal("Levels\\000_Main.lvl", Game.Get<string>("level"));
		}

		static string Translate(string id)
		{
			// Finds the Localization type by name in the game's assembly and calls its static
			// Translate with the id.
			return (string)typeof(GameApp).Assembly.GetType("Game.Localization").GetMethod("Translate").Invoke(null, new object[] { id });
		}

		[Fact]
		public void TheLanguageButtonsSwitchTheLanguageAndTranslateTheControls()
		{
			Open("Levels\\_000_Menu\\Options.lvl");
			// At most three presses of >, stopping as soon as a control reads Deutsch or < is no
			// longer enabled.
			for (int i = 0; i < 3 && Control("<").Enabled && !Controls.Any(c => c.Text == "Deutsch"); i++)
				Push(Control(">"));
			Assert.Equal("Languages\\de\\", Game.Language);
			Assert.Equal("Menü", Controls.Last(c => c.Position == new Vector2(0, 260)).Text); // translated again
			// The language button at (0, 120) takes its texture from the German language folder.
			Assert.Equal("Languages\\de\\Language", Controls.Single(c => c.Position == new Vector2(0, 120)).Texture.Name);
			Assert.Equal("Kisten und Pfeile", Translate("Game Title"));
			Assert.Equal("Unknown_Id", Translate("Unknown_Id")); // a missing id shows itself

			Push(Control("<"));
			Assert.Equal("Menu", Controls.Last(c => c.Position == new Vector2(0, 260)).Text);
			Assert.Equal("English", Controls.Single(c => c.Position == new Vector2(0, 120)).Text);
		}

		[Fact]
		public void ALostLevelShowsItsOverlayWhoseRestartPlaysItAgain()
		{
			Open("Levels\\Story\\01_Rob\\01_Start.lvl");
			Game.Result = GameApp.Results.Lost;
			// Waits up to 120 frames for the lost overlay to load over the level.
			for (int i = 0; i < 120 && Game.Get<int>("LoadAdditiveCount") == 0; i++) Game.RunOneFrame();
			Assert.Equal(1, Game.Get<int>("LoadAdditiveCount"));
			Assert.Contains(DecorativeTile.DecorativeTiles, tile => tile.Name.EndsWith("\\LostBanner"));
			Push(Control("Restart"));
			// Restart from the overlay clears the result and removes the overlay with its banner.
			Assert.Equal(GameApp.Results.None, Game.Result);
			Assert.Equal(0, Game.Get<int>("LoadAdditiveCount"));
			Assert.DoesNotContain(DecorativeTile.DecorativeTiles, tile => tile.Name.EndsWith("\\LostBanner"));
		}
	}
}
