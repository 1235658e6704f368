/*
 * Checks content access against files under Content/Test. GetFiles filters by prefix and
 * extension, and ContentLoad reads raw bytes, textures and sheets of texture sections, returning
 * null for a missing file.
 */
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Game
{
	[Collection("Game")]
	public class ContentTests
	{
		/// <summary>
		/// Uses the single game shared by the Game collection fixture.
		/// </summary>
		static Game Game { get { return GameFixture.Game; } }

		[Fact]
		public void GetFilesListsPlainFilesByPrefixAndExtension()
		{
			Assert.Contains("Test\\Level.lvl", Game.GetFiles("Test\\", "lvl"));
			Assert.DoesNotContain("Test\\Red.png", Game.GetFiles("Test\\", "lvl"));
			// With no extension, GetFiles matches by prefix alone and lists names without their
			// extension, so the prefix Test\R yields Test\Red.
			Assert.Contains("Test\\Red", Game.GetFiles("Test\\R", null));
			Assert.Empty(Game.GetFiles("Nothing\\", "lvl"));
		}

		[Fact]
		public void ContentLoadReadsBytesTexturesAndSheets()
		{
			Assert.Equal(File.ReadAllBytes("Content/Test/Level.lvl"), Game.ContentLoad<byte[]>("Test\\Level.lvl"));
			var texture = Game.ContentLoad<Texture2D>("Test\\Red");
			Assert.Equal(4, texture.Width);
			Assert.Equal(2, texture.Height);
			var sections = Game.ContentLoad<TextureSections>("Test\\Red");
			Assert.Equal("Test\\Red", sections.Name);
			Assert.Same(texture, sections[0].Texture);
			var sheet = Game.ContentLoad<TextureSections>("Test\\Sheet");
			Assert.Equal(2, sheet.Count);
			Assert.Equal(new Microsoft.Xna.Framework.Rectangle(0, 0, 2, 2), sheet[0].Rectangle);
			Assert.Null(sheet[1].Texture);
			Assert.Equal(3, sheet.Width);
			Assert.Null(Game.ContentLoad<byte[]>("Test\\Missing.lvl"));
		}
	}
}
