/*
 * Checks the audio of the game shared through GameFixture. It tests which music and ambient loops
 * each opened level leaves playing, and whether a tile animation's sound plays at the sound volume
 * and keeps playing after the tile is hidden and shown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Xunit;

namespace Game
{
	[Collection("Game")]
	public class SoundTests
	{
		static GameApp Game { get { return GameFixture.Game; } }

		// The music (first) and the ambient loops playing.
		static List<KeyValuePair<string, SoundEffectInstance>> Loops { get { return Game.Get<List<KeyValuePair<string, SoundEffectInstance>>>("currentSounds"); } }

		[Fact]
		public void EachLevelPlaysItsMusicAndAmbientLoopsAtTheirVolumes()
		{
			GuiTests.Open("Levels\\000_Main.lvl");
			Assert.Equal(new[] { "Sounds\\Menu" }, Loops.Select(loop => loop.Key));

			GuiTests.Open("Levels\\Story\\01_Rob\\01_Start.lvl"); // its own ambient loop, the music of the in-game GUI
			Assert.Equal(new[] { "Sounds\\Level", "Sounds\\Wind" }, Loops.Select(loop => loop.Key));
			// The music and the ambient loop each follow their own volume setting.
			Assert.Equal(Game.Get<float>("MusicVolume"), Loops[0].Value.Volume);
			Assert.Equal(Game.Get<float>("AmbientVolume"), Loops[1].Value.Volume);
			Assert.True(Loops[1].Value.IsLooped);

			GuiTests.Open("Levels\\000_Main.lvl"); // the loops of the level fade out
			Assert.Equal(new[] { "Sounds\\Menu" }, Loops.Select(loop => loop.Key));
		}

		[Fact]
		public void TakingTheMoneyPlaysTheSoundOfItsAnimation()
		{
			LevelTests.Load("Floor 0 0\nFloor 1 0\nFloor 2 0\nRobot_Right 0 0\nMoney 1 0\n\nGameMode Default\n");
			// Steps the simulation at most three times, stopping as soon as a TakenMoney tile
			// exists.
			for (int i = 0; i < 3 && !Tile.Tiles.Any(t => t.Name == "TakenMoney"); i++) Game.DoSimulationStep();
			// Reads the private static list of playing tile sounds, where each entry pairs an
			// instance with its file path and a bool array.
			var playing = (System.Collections.Generic.LinkedList<KeyValuePair<SoundEffectInstance, KeyValuePair<string, bool[]>>>)typeof(AudibleSortedSpriteBatch).GetField("currentSounds", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			var sound = playing.Single(s => s.Value.Key == "Tiles\\TakenMoney.wav").Key;
			Assert.Equal(AudibleSortedSpriteBatch.Sounds.Volume, sound.Volume);
			Assert.Equal(SoundState.Playing, sound.State);

			var money = Tile.Tiles.First(t => t.Name == "TakenMoney"); // hidden, then shown again
			money.Visible = false;
			money.Visible = true;
			// Single also fails if toggling visibility started a second copy of the sound.
			Assert.Equal(SoundState.Playing, playing.Single(s => s.Value.Key == "Tiles\\TakenMoney.wav").Key.State);
		}
	}
}
