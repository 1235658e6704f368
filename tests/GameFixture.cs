using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Xunit;

namespace Game
{
	// One game for the whole test run, created as Program creates it: MonoGame keeps a single Game.Instance per process.
	public class GameFixture
	{
		public static readonly GameApp Game;

		// The saves of the game: ~/My Games/<product of the program run>
		public static readonly string Storage = Path.Combine(Path.GetTempPath(), "BoxesAndArrowsTests" + Environment.ProcessId, "My Games", Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyProductAttribute>().Product);

		/// <summary>
		/// The steps run in order. Storage and Settings.ini must exist before GameApp is created.
		/// </summary>
		static GameFixture()
		{
			Directory.CreateDirectory(Storage);
			// With HOME two levels above Storage, the game's ~/My Games/<product> resolves to
			// Storage, so saves go to the temp folder.
			Environment.SetEnvironmentVariable("HOME", Path.GetDirectoryName(Path.GetDirectoryName(Storage)));
			File.WriteAllText(Path.Combine(Storage, "Settings.ini"), "[IsFullScreen]\nFalse\n");
			Game = new GameApp(new string[0]);
			Game.RunOneFrame();
			// With fades at zero, screen changes finish without waiting extra frames.
			Game.Get<GameApp.SettingsValue>("Settings").FadeDuration = 0;
			Input.UseTouchPanel = true; // a touch opens the black start cover
			Player.Touch(Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Pressed, 0, Vector2.Zero);
			Player.Touch(Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Released, 0, Vector2.Zero);
			Game.RunOneFrame();
			// Later tests use the mouse unless they turn touch on themselves.
			Input.UseTouchPanel = false;
			GuiTests.Push(GuiTests.Control("Slot 1")); // the slot screen, then the icon choice, lead to the menu
			GuiTests.Push(GuiTests.Control("Robot"));
		}
	}

	[CollectionDefinition("Game")]
	public class GameCollection : ICollectionFixture<GameFixture> { }

	// What the player does with the mouse, done directly.
	static partial class Player
	{
		// Drops an order of the stock on a cell of the map, as DrawGame does.
		public static void Place(string order, Vector2 cell)
		{
			var game = GameFixture.Game;
			// Only a tile of that name still off the map is taken. First throws when none is left.
			var tile = Tile.Tiles.First(t => t.Name == order && !(bool)game.Call("IsOnMap", t.CurrentPosition, t.Layer));
			var history = typeof(GameApp).Assembly.GetType("Game.OrderHistory");
			tile.CurrentPosition = cell;
			// Steps go in this order: the replay mark, then clearing history after the current
			// step, then recording this placement.
			game.Set("lastReplaySteps", game.Get<int>("steps"));
			history.GetMethod("Clear").Invoke(null, new object[] { game.Get<int>("steps") + 1 });
			history.GetMethod("Record").Invoke(null, new object[] { game.Get<int>("steps"), tile, false });
			tile.Layer = 0;
			tile.Visible = true;
		}
	}

	static partial class Player
	{
		// The keys held down, as SDL reports them.
		public static void Hold(params Microsoft.Xna.Framework.Input.Keys[] keys)
		{
			// This writes MonoGame's private static key list, replacing every held key. The frame
			// after it lets the game read the new keys.
			var held = (System.Collections.Generic.List<Microsoft.Xna.Framework.Input.Keys>)typeof(Microsoft.Xna.Framework.Input.Keyboard).GetField("_keys", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			held.Clear();
			held.AddRange(keys);
			GameFixture.Game.RunOneFrame();
		}

		/// <summary>
		/// Each press takes a new finger id. Moved and Released reuse the last one.
		/// </summary>
		static int finger;

		// A finger on the touch panel, over the point of a layer.
		public static void Touch(Microsoft.Xna.Framework.Input.Touch.TouchLocationState state, int layer, Vector2 point)
		{
			// The point is relative to the layer's centre. Adding half the base size gives layer
			// coordinates, and the inverse of FromViewport maps them to the screen.
			var screen = Vector2.Transform(point + 0.5f * new Vector2(Sprite.Layers[layer].Base.Width, Sprite.Layers[layer].Base.Height), Matrix.Invert(Sprite.Layers[layer].FromViewport));
			typeof(Microsoft.Xna.Framework.Input.Touch.TouchPanel).GetMethod("AddEvent", BindingFlags.Static | BindingFlags.NonPublic, new[] { typeof(int), typeof(Microsoft.Xna.Framework.Input.Touch.TouchLocationState), typeof(Vector2) }).Invoke(null, new object[] { state == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Pressed ? ++finger : finger, state, screen });
			GameFixture.Game.RunOneFrame();
		}

		// An order dragged by a finger from the stock to a cell of the map.
		public static void Drag(Tile order, Vector2 cell)
		{
			Input.UseTouchPanel = true;
			// Mouse input comes back even if a touch throws.
			try
			{
				Touch(Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Pressed, order.Layer, order.CurrentPosition);
				Touch(Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Moved, 0, cell);
				Touch(Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Released, 0, cell);
				GameFixture.Game.RunOneFrame();
			}
			finally { Input.UseTouchPanel = false; }
		}
	}

	// The game's members that the program reaches from within.
	static class Members
	{
		const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

		public static object Call(this object target, string name, params object[] args)
		{
			// The first method with a matching name and count wins. A null argument matches any
			// parameter, even a value type, in which case Invoke may throw.
			var method = target.GetType().GetMethods(Flags).First(m => m.Name == name && m.GetParameters().Length == args.Length
				&& m.GetParameters().Zip(args, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a)).All(ok => ok));
			return method.Invoke(method.IsStatic ? null : target, args);
		}

		public static T Get<T>(this object target, string name)
		{
			// Base types are walked one by one because FlattenHierarchy never returns a base
			// class's private members. Fields are tried before properties.
			for (var type = target.GetType(); type != null; type = type.BaseType)
			{
				var field = type.GetField(name, Flags);
				if (field != null) return (T)field.GetValue(target);
				var property = type.GetProperty(name, Flags);
				if (property != null) return (T)property.GetValue(target);
			}
			throw new MissingMemberException(name);
		}

		public static void Set(this object target, string name, object value)
		{
			for (var type = target.GetType(); type != null; type = type.BaseType)
			{
				var field = type.GetField(name, Flags);
				if (field != null) { field.SetValue(target, value); return; }
				var property = type.GetProperty(name, Flags);
				if (property != null) { property.SetValue(target, value); return; }
			}
			throw new MissingMemberException(name);
		}
	}
}
