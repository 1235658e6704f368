/*
 * Wraps the XNA keyboard, mouse, game pad and touch queries behind one static Enabled switch;
 * while it is false each query returns an empty or default state. UseTouchPanel picks the device:
 * when set, panel touches feed TouchLocations and an emulated mouse; otherwise the real mouse
 * becomes at most one emulated touch. The emulations keep tracking ids in static fields, so each
 * call advances them and two calls in one frame can see different states.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Input;

namespace Game
{
    public static class Input
    {
	    public static bool UseTouchPanel = false;
	    public static bool Enabled = true;

		public static ICollection<TouchLocation> TouchLocations
		{
			get
			{
				if (Enabled)
				{
					if (UseTouchPanel)
					{
						return TouchPanel.GetState();
					}
					else
					{
						var mouse = Microsoft.Xna.Framework.Input.Mouse.GetState();
						// A fresh id is drawn only on the first pressed call and kept while the
						// button stays down; Random.Next(int.MaxValue) never returns -1, so -1 can
						// mean no press. For example, calls made pressed, pressed, released give
						// id r with Pressed, then r with Moved, then an empty collection.
						var newID = mouse.LeftButton == ButtonState.Pressed ? lastID == -1 ? Random.Next(int.MaxValue) : lastID : -1;
						var state = lastID != -1 ? TouchLocationState.Moved : TouchLocationState.Pressed;
						lastID = newID;

						return Array.AsReadOnly(lastID == -1 ? new TouchLocation[0] : new[] { new TouchLocation(newID, state, new Vector2(mouse.X, mouse.Y)) });
					}
				}
				else
				{
					return EmptyTouchLocations;
				}
			}
		}

		/// <summary>
		/// The touch (or pressed mouse) that drags something.
		/// </summary>
		public static class Touch
		{
			public static Sprite Dragged;
			public static Sprite DraggedItem;

			/// <summary>Screen position of the current touch or pressed mouse; NaN when there is none.</summary>
			public static Vector2 Position
			{
				get
				{
					// Only the first location is used, so a multi-touch panel reports just one
					// position.
					foreach (var touchLocation in TouchLocations)
						return touchLocation.Position;
					return new Vector2(float.NaN, float.NaN);
				}
			}
		}

		private static readonly ICollection<TouchLocation> EmptyTouchLocations = Array.AsReadOnly(new TouchLocation[0]);
		private static readonly GamePadState EmptyGamePadState = default(GamePadState);




	    public static class GamePad
	    {
		    public static GamePadState GetState(PlayerIndex playerIndex)
		    {
			    if (Enabled)
			    {
				    return Microsoft.Xna.Framework.Input.GamePad.GetState(playerIndex);
			    }
			    else
			    {
				    return EmptyGamePadState;
			    }
		    }
	    }

		private static readonly KeyboardState EmptyKeyboardState = default(KeyboardState);

		public static class Keyboard
		{ 
			public static KeyboardState GetState()
			{
				if (Enabled)
				{
					return Microsoft.Xna.Framework.Input.Keyboard.GetState();
				}
				else
				{
					return EmptyKeyboardState;
				}
			}
		}

		private static readonly MouseState EmptyMouseState = default(MouseState);

		public static class Mouse
		{
			public static MouseState GetState()
			{
				if (UseTouchPanel)
				{
					var isValid = false;
					var touch = TouchPanel.GetState();
					if (touch.Count == 0)
					{
						lastTouchLocationId = -1;
					}
					else
					{
						foreach (var location in touch)
						{
							// Follows a single touch: the first listed one when none is tracked,
							// otherwise the one with the tracked id. If that touch lifts while
							// others stay down, no other touch is adopted and the button reads
							// Released until every touch lifts.
							if (lastTouchLocationId == -1 || lastTouchLocationId == location.Id)
							{
								lastTouchLocationPosition = location.Position;
								lastTouchLocationId = location.Id;
								isValid = true;
								break;
							}
						}
					}

					// The last tracked position is kept after release, and on this path Enabled
					// gates only the button, not the position.
					return new MouseState((int)lastTouchLocationPosition.X, (int)lastTouchLocationPosition.Y, 0, Enabled && isValid ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
				}
				else if (Enabled)
				{
					return Microsoft.Xna.Framework.Input.Mouse.GetState();
				}
				else
				{
					return EmptyMouseState;
				}
			}

			private static Vector2 lastTouchLocationPosition = default(Vector2);
			private static int lastTouchLocationId = -1;
		}

		private static int lastID = -1;
		private static readonly Random Random = new Random();
    }
}
