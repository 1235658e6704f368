/*
 * Checks that Game.LoadSettings reads a text of bracketed sections into the public fields of a
 * settings object, feeding it UTF-8 streams through a small Game subclass. Each section name picks
 * a field, and its values may follow on the same line or on the next lines.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Xunit;

namespace Game
{
	public class SettingsTests
	{
		class Reader : Game
		{
			Reader() : base(false, Vector2.Zero) { }
			/// <summary>
			/// Encodes the text as UTF-8, optionally behind the byte-order mark, and passes a null
			/// stream when the text is null.
			/// </summary>
			public static T Read<T>(string text, bool preamble, T settings)
			{
				var bytes = text == null ? null : Encoding.UTF8.GetBytes(text);
				if (preamble) bytes = Encoding.UTF8.GetPreamble().Concat(bytes).ToArray();
				return (T)LoadSettings(bytes == null ? null : new MemoryStream(bytes), settings);
			}
		}

		public class Values
		{
			public Vector2 Size;
			public Vector4 Four;
			public float Speed;
			public bool Flag;
			public string Title;
			public readonly List<float> Numbers = new List<float>();
			public readonly List<string> Lines = new List<string>();
			public readonly Dictionary<string, string> Words = new Dictionary<string, string>();
			public readonly Dictionary<string, float> Factors = new Dictionary<string, float>();
		}

		[Fact]
		public void SectionsFillFieldsOfEveryKind()
		{
			// The unknown section is skipped. List values span lines, Lines keeps one entry per
			// line with the \r dropped, and Words splits each line at its first space.
			var v = Reader.Read(
				"[Size]\n 800 600\n[Four] 1 2 3 4.5\n[Unknown]\nwhatever 1 2\n[Speed]\n2.5\n[Flag]\nTrue\n" +
				"[Title]\nBoxes and Arrows\n[Numbers]\n0.5 1\n2\n[Lines]\nfirst line\r\nsecond line\n" +
				"[Words]\nFont 1 1.2\nKey Value\n[Factors]\nRobot_Walk 2\n", true, new Values());
			Assert.Equal(new Vector2(800, 600), v.Size);
			Assert.Equal(new Vector4(1, 2, 3, 4.5f), v.Four);
			Assert.Equal(2.5f, v.Speed);
			Assert.True(v.Flag);
			Assert.Equal("Boxes and Arrows", v.Title);
			Assert.Equal(new[] { 0.5f, 1, 2 }, v.Numbers);
			Assert.Equal(new[] { "first line", "second line" }, v.Lines);
			Assert.Equal("1 1.2", v.Words["Font"]);
			Assert.Equal("Value", v.Words["Key"]);
			Assert.Equal(2f, v.Factors["Robot_Walk"]);
		}

		[Fact]
		public void ListAtTheEndAndMissingStreamKeepDefaults()
		{
			var v = Reader.Read("[Speed] 3\n[Lines]\nonly\n", false, new Values { Title = "kept" });
			Assert.Equal(3f, v.Speed);
			Assert.Equal(new[] { "only" }, v.Lines);
			Assert.Equal("kept", v.Title);
			// A null stream leaves the given object as it was.
			Assert.Equal(3f, Reader.Read<Values>(null, false, v).Speed);
		}
	}
}
