using System;
using Microsoft.Xna.Framework;
using Xunit;

namespace Game
{
	// One game for the whole test run: MonoGame keeps a single Game.Instance per process.
	public class GameFixture
	{
		class TestGame : Game { public TestGame() : base(false, new Vector2(640, 480)) { } }

		public static readonly Game Game;

		static GameFixture()
		{
			Game = new TestGame();
			Game.RunOneFrame();
		}
	}

	[CollectionDefinition("Game")]
	public class GameCollection : ICollectionFixture<GameFixture> { }
}
