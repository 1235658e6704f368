/*
 * Holds the game's nested helper types and a few handlers for levels, replays, text and speed.
 * Configuration, user preferences and level-group progress live in plain field containers and
 * static state that other code fills and reads. ViewReplayPlaceOrders and MultilineTextDisplay do
 * their work through SimulationStep1 and UpdateEnds, not through their own Update.
 * StaticBackgroundClass adds itself to the components at the lowest draw order and copies a render
 * target onto the screen. ShowPauseGUI opens the pause screen by loading its level on top of the
 * current one and then restoring the current level name.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
#endregion

namespace Game
{
	public partial class GameApp : Game
	{
		public static int DeferLaunch = 0;

		protected static readonly Vector2 mapSize = new Vector2( 20, 14 );

		#region Nested type: SettingsValue
		/// <summary>
		/// Every readonly collection starts empty here and can only be filled, never replaced.
		/// </summary>
		public class SettingsValue
		{
			/// <summary>
			/// Divides the viewport size in GetLineOffset and DrawText, so it must be nonzero
			/// before any text is drawn.
			/// </summary>
			public Vector2 BaseSize = Vector2.Zero;
			public readonly List<float> AllowedScalings = new List<float>();
			public readonly Dictionary<string, float> AnimationSpeedMultipliers = new Dictionary<string, float>();
			public readonly Dictionary<string, string> AttachedDecorativeTiles = new Dictionary<string, string>();
			public readonly Dictionary<string, string> EditorAttachedDecorativeTiles = new Dictionary<string, string>();
			public readonly List<string> AmbientDefaults = new List<string>();
			public Vector2 ClippingSize = Vector2.Zero;
			public string DefaultTileSet;
			public float DecorationEditorTurnPerSecond;
			public Vector4 DraggableDistancesAndScaleAndMaxWidth = Vector4.Zero;
			public readonly List<string> DraggableCounter = new List<string>();

			public float FadeDuration = 0.5f;

			public readonly Dictionary<string, string> FontSpacing = new Dictionary<string, string>();

			public readonly List<string> ControlDefaults = new List<string>();
			public readonly List<string> GroupColors = new List<string>();
			public float PixelScale = 1.0f;
			public Vector2 FieldSize = Vector2.Zero;
			public Vector2 CharacterChangeLatencyAndDuration = Vector2.Zero;
			public Vector2 CharacterChangeTrail = Vector2.One;
			public Vector2 MapCenterOffset = Vector2.Zero;
			public Vector2 MapBorderWidth = Vector2.Zero;
			/// <summary>
			/// ShowPauseGUI reads the "PauseGUI" entry here to find the pause level's file name.
			/// </summary>
			public readonly Dictionary<string, string> Assignments = new Dictionary<string, string>();
			public bool Preload = true;
			public float TextCharactersPerSecond;
			public ulong MaxReplaysBytes;
			public ulong InternedSortedSpriteBatchMaxDelayedDisposals;
			public float InternedSortedSpriteBatchDisposalsPerSecond;
			public string SortedSpriteBatchHorizontalSortingOrder;
			public float EndLevelLatency;
			public Vector2 OrderTouchOffset = Vector2.Zero;
			public bool WinToNextLevel;
			public float SmallPixelScale;
			public readonly List<float> Speeds = new List<float>();
			public bool TouchPanel;
			public readonly List<string> TextBorderLeftTopRightBottomOrAll = new List<string>();
			public bool FlattenBackground;

			#region Nested type: DraggableCounterInfo
			public static class DraggableCounterInfo
			{
				/// <summary>
				/// These statics are shared by all settings instances, not stored per object.
				/// </summary>
				public static SpriteFont Font = null;
				public static Color Color = Color.White;
				public static Vector2 Position = Vector2.Zero;
				public static float Scale = 1.0f;
			}
			#endregion

			#region Nested type: FontSpacingInfo
			public static class FontSpacingInfo
			{
				/// <summary>
				/// GetLineOffset looks up the font here and uses 1.0 when the font has no entry.
				/// </summary>
				public static readonly Dictionary<SpriteFont, float> LineOffsetMultipliers = new Dictionary<SpriteFont, float>();
			}
			#endregion
		}
		#endregion

		#region Nested type: UserSettingsValue
		public class UserSettingsValue
		{
			public string Language;
			public float SoundsVolume = 0.65f;
			public float MusicVolume = 0.65f;
			public float AmbientVolume = 0.65f;
			public bool IsFullScreen = true;
			public Vector2 WindowedSize = Vector2.Zero;
		}
		#endregion

		/// <summary>
		/// Stays null until assigned, so readers must check for null first.
		/// </summary>
		protected static UserSettingsValue UserSettings = null;
		protected static readonly Random Random = new Random();

		#region Nested type: ViewReplayPlaceOrders
		/// <summary>
		/// Its Update does nothing; the real work runs in PlaceOrders, which the constructor
		/// subscribes to SimulationStep1.
		/// </summary>
		private class ViewReplayPlaceOrders : IUpdateable
		{
			public ViewReplayPlaceOrders()
			{
				// Sets the highest possible update order value.
				UpdateOrder = int.MaxValue;
				Game.Instance.SimulationStep1 += PlaceOrders;
			}

			#region IUpdateable Members
			public void Update( GameTime gameTime ) { }
			#endregion

			public void PlaceOrders( GameTime gameTime )
			{
				// Orders are placed again only while a replay is being viewed and the game is
				// controlled; otherwise each step is ignored.
				if ( ( ( GameApp )Game.Instance ).viewingReplay && ( ( GameApp )Game.Instance ).IsControlled )
					( ( GameApp )Game.Instance ).PlaceOrders();
			}

			private bool _enabled = true;
			public LinkedListNode<IUpdateable> UpdateableNode { get; set; }
			public bool UpdateOrderChangePending { get; set; }

			public bool Enabled
			{
				get { return _enabled; }
				set { _enabled = value; }
			}

			/// <summary>
			/// The empty accessors throw added handlers away, so changes to Enabled or UpdateOrder
			/// never notify anyone.
			/// </summary>
			public event EventHandler<EventArgs> EnabledChanged
			{
				add { }
				remove { }
			}

			public event EventHandler<EventArgs> UpdateOrderChanged
			{
				add { }
				remove { }
			}

			private int _updateOrder;

			public int UpdateOrder
			{
				get { return _updateOrder; }
				set { _updateOrder = value; }
			}
		}
		#endregion

		/// <summary>
		/// Acts only when there is no menu or the menu is visible, and only if Settings.Assignments
		/// has a "PauseGUI" entry. The name gets ".lvl" appended if missing. It then searches
		/// levels for both the current level and the pause level, also matching the "..\\"-prefixed
		/// name. If either is missing, nothing happens.
		/// </summary>
		private void ShowPauseGUI( Button which )
		{
			if ( menu == null || menu.Visible )
			{
				string pauseGUI;
				if ( Settings.Assignments.TryGetValue( "PauseGUI", out pauseGUI ) )
				{
					if ( !pauseGUI.EndsWith( ".lvl" ) )
						pauseGUI += ".lvl";
					int currentIndex = -1;
					int pauseGUIIndex = -1;
					for ( int i = 0; i < levels.Count; i++ )
					{
						if ( level == levels[ i ] )
							currentIndex = i;

						if ( pauseGUI == levels[ i ] || "..\\" + pauseGUI == levels[ i ] )
							pauseGUIIndex = i;

						// The move waits until both indices are known. Example: current level at
						// index 3 and pause level at index 7 gives ChangeLevel(4).
						if ( currentIndex != -1 && pauseGUIIndex != -1 )
						{
							// Any order still being dragged is shown as discarded and animated
							// back before the level switch.
							if ( draggedOrder != null )
							{
								ShowPicked( "Discarded", draggedOrder );
								PlayPutBackAnimation( draggedOrder );
								ClearDraggedOrder( false );
							}
							string savedLevel = level;

							// LoadAdditiveTo is set only around ChangeLevel, so the pause level
							// loads on top of the current one and not in its place.
							LoadAdditiveTo = level;
							// A running simulation is frozen and its sounds paused, and unPause
							// records that it was running.
							if ( Simulating )
							{
								SetAnimationSpeed( 0.0f );
								unPause = true;
								AudibleSortedSpriteBatch.Sounds.Pause = true;
							}

							ChangeLevel( pauseGUIIndex - currentIndex );

							LoadAdditiveTo = null;
							// Restores the saved name so the game still treats the original level
							// as current after the additive load.
							level = savedLevel;

							return;
						}
					}
				}
			}
		}

		#region Nested type: StaticBackgroundClass
		/// <summary>
		/// Draws first because DrawOrder is int.MinValue. It copies RenderTarget to the screen only
		/// on frames where FrameCount is zero and the mode is interactive.
		/// </summary>
		private class StaticBackgroundClass : DrawableGameComponent
		{
			public readonly RenderTarget2D RenderTarget;
			private readonly SpriteBatch SpriteBatch;
			private Rectangle Rectangle;
			public int FrameCount;
			public readonly List<object> Invisibled = new List<object>();
			public readonly List<DecorativeTile> Preserve = new List<DecorativeTile>();

			public StaticBackgroundClass( Game game ) : base( game )
			{
				DrawOrder = int.MinValue;
				game.Components.Add( this );

				try
				{
					var displayMode = GraphicsDevice.DisplayMode; // if failed, then device wasn't initialized yet
				}
				catch ( InvalidOperationException )
				{
					// Initialize runs here so the device is ready for the render target and sprite
					// batch created below.
					Initialize();
				}

				// Each viewport side is rounded up to a power of two: 800x600 gives log2 values of
				// about 9.64 and 9.23, both ceil to 10, so the target is 1024x1024.
				RenderTarget = new RenderTarget2D( GraphicsDevice, ( int )Math.Pow( 2.0d, Math.Ceiling( Math.Log( GraphicsDevice.Viewport.Width, 2.0d ) ) ), ( int )Math.Pow( 2.0d, Math.Ceiling( Math.Log( GraphicsDevice.Viewport.Height, 2.0d ) ) ) );
				SpriteBatch = new SpriteBatch( GraphicsDevice );
			}

			public override void Draw( GameTime gameTime )
			{
				if ( ( ( GameApp )Game ).GameMode != GameModes.NonInteractive && FrameCount == 0 )
				{
					// Only Width and Height are set, so the source rectangle starts at the
					// target's top-left and never exceeds the target or the viewport.
					Rectangle.Width = Math.Min( GraphicsDevice.Viewport.Width, RenderTarget.Width );
					Rectangle.Height = Math.Min( GraphicsDevice.Viewport.Height, RenderTarget.Height );

					SpriteBatch.Begin( SpriteSortMode.Deferred, null, null, null, null, null, Matrix.Identity );
					// The origin is half the full render target size and the position is the
					// viewport centre.
					SpriteBatch.Draw( RenderTarget, 0.5f*new Vector2( GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height ), Rectangle, Color.White, 0.0f, 0.5f * new Vector2( RenderTarget.Width, RenderTarget.Height ), Vector2.One, SpriteEffects.None, 0.0f );
					SpriteBatch.End();
				}

				base.Draw( gameTime );
			}
		}
		#endregion

		#region Nested type: GroupsDescription
		private static class GroupsDescription
		{
			/// <summary>
			/// Static, so the selection and the last loaded spot are shared program-wide.
			/// </summary>
			public static GroupAndSpot SelectedGroupAndSpot = null;
			public static string LastLoadedSpot = "";
			#region Nested type: GroupAndSpot
			public class GroupAndSpot
			{
				public readonly int Group;
				public readonly int Spot;
				public GroupAndSpot( int group, int spot )
				{
					Group = group;
					Spot = spot;
				}
			}
			#endregion

			#region Nested type: Group
			public class Group
			{
				#region Nested type: Spot
				public class Spot
				{
					public readonly string Name;
					public readonly int BonusLevels;
					public ulong LevelsStates;
					public bool Available = true;
					public LevelState State = LevelState.Locked;
					/// <summary>
					/// The single element defaults to 0, which is Unvisited, not the Locked that
					/// State starts with.
					/// </summary>
					public LevelState[] ModeState = new LevelState[ 1 ];
					public readonly Button Button;
					public readonly Action<Button> ButtonAction;

					public Spot( string name, int bonusLevels, Button button, Action<Button> buttonAction )
					{
						Name = name;
						BonusLevels = bonusLevels;

						Button = button;
						ButtonAction = buttonAction;
					}
				}
				#endregion

				public int FirstUnsolvedSpot;
				public readonly string Source = "";
				public readonly List<Spot> Spots = new List<Spot>();

				public Group( string source ) { Source = source; }
			}
			#endregion

			#region Nested type: MoveDescription
			public class MoveDescription
			{
				#region Nested type: Mover
				public class Mover
				{
					public Mover( DecorativeTile icon ) { Icon = icon; }

					public string Name;
					public readonly DecorativeTile Icon;
					public readonly List<KeyValuePair<string, Vector3>> Offsets = new List<KeyValuePair<string, Vector3>>();
				}
				#endregion

				/// <summary>
				/// Static and shared by every MoveDescription.
				/// </summary>
				public static readonly Dictionary<string, Vector3> LastPositionAndLayer = new Dictionary<string, Vector3>();

				public double ParticleStartTime;
				public double MoveStartTime;
				public double MoveTime;
				public string Particle = "";
				public readonly List<Mover> Movers = new List<Mover>();
			}
			#endregion

			#region Nested type: LevelState
			/// <summary>
			/// Values count up from Unknown = -3: VisitedJokerSet -2, Locked -1, Unvisited 0,
			/// Visited 1, JokerSet 2, Solved 3, Mastered 4, End 5. So default(LevelState) is
			/// Unvisited.
			/// </summary>
			public enum LevelState
			{
				Unknown = -3,
				VisitedJokerSet,
				Locked,
				Unvisited,
				Visited,
				JokerSet,
				Solved,
				Mastered,

				End
			}
			#endregion
		}
		#endregion

		#region Nested type: MultilineTextDisplay
		private partial class MultilineTextDisplay
		{
			public Microsoft.Xna.Framework.Graphics.SpriteFont Font;

			/// <summary>
			/// Both public constructors pass null for the argument they don't have, so the private
			/// constructor matches by name or by instance.
			/// </summary>
			public MultilineTextDisplay( string decorativeTileName ) : this( decorativeTileName, null ) { }
			public MultilineTextDisplay( DecorativeTile decorativeTile ) : this( null, decorativeTile ) { }

			public Microsoft.Xna.Framework.Color TextColor = Microsoft.Xna.Framework.Color.White;
			public Vector2 TextScale = Microsoft.Xna.Framework.Vector2.One;

			/// <summary>
			/// Takes the first tile in DecorativeTile.DecorativeTiles that is the given instance or
			/// whose name equals the given name or ends with "\\" plus it. If none matches,
			/// decorativeTile stays null and Draw is never hooked.
			/// </summary>
			private MultilineTextDisplay( string decorativeTileName, DecorativeTile decorativeTileInstance )
			{
				foreach ( DecorativeTile dt in DecorativeTile.DecorativeTiles )
				{
					if ( ( decorativeTileInstance != null && decorativeTileInstance == dt ) || ( !string.IsNullOrEmpty( decorativeTileName ) && ( dt.Name == decorativeTileName || Game.EndsWith( dt.Name, '\\' + decorativeTileName ) ) ) )
					{
						decorativeTile = dt;
						( ( GameApp )Game.Instance ).UpdateEnds -= Draw;
						( ( GameApp )Game.Instance ).UpdateEnds += Draw;
						// Unsubscribing first keeps at most one Draw handler. Disposing the tile
						// removes it, so a dead tile is not drawn.
						dt.Disposed += delegate { ( ( GameApp )Game.Instance ).UpdateEnds -= Draw; };
						break;
					}
				}
			}

			/// <summary>
			/// Passes page 0's line count and its last line's length, so the whole first page is
			/// drawn at once.
			/// </summary>
			private void Draw( GameTime gameTime )
			{
				if ( pages.Count > 0 )
					DrawText( Font ?? Sprite.DefaultFont, TextColor, TextScale, pages, decorativeTile, leftTopBorder, 0, pages[ 0 ].Count, pages[ 0 ][ pages[ 0 ].Count - 1 ].Length );
			}

			/// <summary>
			/// Measures a space in the font, scaled by the screen fit factor
			/// min(viewportW/BaseSize.X, viewportH/BaseSize.Y): for example 1280x720 against
			/// 1920x1080 gives 0.667. That vector goes through the layer's FromViewport and the
			/// transformed origin is subtracted, so translation cancels. The result's Y is scaled
			/// by the isometric X.X/Y.Y ratio, scale.Y and the font multiplier.
			/// </summary>
			private static float GetLineOffset( Microsoft.Xna.Framework.Graphics.SpriteFont font, Vector2 scale, DecorativeTile decorativeTile )
			{
				float multiplier;
				if ( !GameApp.SettingsValue.FontSpacingInfo.LineOffsetMultipliers.TryGetValue( font ?? Sprite.DefaultFont, out multiplier ) )
					multiplier = 1.0f;
				return multiplier * scale.Y * ( ( Vector2.Transform( Math.Min( Game.Instance.GraphicsDevice.Viewport.Width / ( ( GameApp )Game.Instance ).Settings.BaseSize.X, Game.Instance.GraphicsDevice.Viewport.Height / ( ( GameApp )Game.Instance ).Settings.BaseSize.Y ) * ( font ?? Sprite.DefaultFont ).MeasureString( " " ), Sprite.Layers[ decorativeTile.Layer ].FromViewport ) - Vector2.Transform( Vector2.Zero, Sprite.Layers[ decorativeTile.Layer ].FromViewport ) ).Y * ( Sprite.Layers[ decorativeTile.Layer ].Viewport.IsometricTranslation.X.X / Sprite.Layers[ decorativeTile.Layer ].Viewport.IsometricTranslation.Y.Y ) );
			}

			/// <summary>
			/// Draws the first currentLine lines of currentPage, with the last one cut to
			/// currentCharacter characters. A last line shorter than currentCharacter is skipped.
			/// Text goes on the layer above the tile's.
			/// </summary>
			public static void DrawText( Microsoft.Xna.Framework.Graphics.SpriteFont font, Microsoft.Xna.Framework.Color color, Microsoft.Xna.Framework.Vector2 scale, List<List<string>> pages, DecorativeTile decorativeTile, Vector2 leftTopBorder, int currentPage, int currentLine, int currentCharacter )
			{
				// For layers outside -10..10, the viewport scale of that layer and the next one is
				// reset to one, because the text is drawn on Layer+1.
				if ( decorativeTile.Layer < -10 || decorativeTile.Layer > 10 )
					if ( Sprite.Layers[ decorativeTile.Layer ].Viewport.Scale != Vector2.One )
					{
						Sprite.Layers[ decorativeTile.Layer ].Viewport.Scale = Vector2.One;
						Sprite.Layers[ decorativeTile.Layer + 1 ].Viewport.Scale = Vector2.One;
					}

				if ( decorativeTile != null && decorativeTile.Visible && pages.Count > 0 )
				{
					// Multiplies tile colour and text colour per channel into a 0..1 float: tile
					// alpha 128 with text alpha 255 gives 128*255/255/255, about 0.5.
					color = new Color( decorativeTile.Color.R * color.R / 255f / 255f, decorativeTile.Color.G * color.G / 255f / 255f, decorativeTile.Color.B * color.B / 255f / 255f, decorativeTile.Color.A * color.A / 255f / 255f );

					// The border goes through the same fit-factor, FromViewport and
					// isometric-ratio steps as the line offset.
					Vector2 fixedLeftTopBorder = ( Vector2.Transform( Math.Min( Game.Instance.GraphicsDevice.Viewport.Width / ( ( GameApp )Game.Instance ).Settings.BaseSize.X, Game.Instance.GraphicsDevice.Viewport.Height / ( ( GameApp )Game.Instance ).Settings.BaseSize.Y ) * leftTopBorder, Sprite.Layers[ decorativeTile.Layer ].FromViewport ) - Vector2.Transform( Vector2.Zero, Sprite.Layers[ decorativeTile.Layer ].FromViewport ) ) * ( Sprite.Layers[ decorativeTile.Layer ].Viewport.IsometricTranslation.X.X / Sprite.Layers[ decorativeTile.Layer ].Viewport.IsometricTranslation.Y.Y );
					float lineOffset = GetLineOffset( font, scale, decorativeTile );
					for ( int line = 0; line < currentLine; line++ )
						if ( line != currentLine - 1 || pages[ currentPage ][ line ].Length >= currentCharacter )
						{
							string pageLine = line == currentLine - 1 ? pages[ currentPage ][ line ].Substring( 0, currentCharacter ) : pages[ currentPage ][ line ];
							// line*lineOffset lies inside the vector halved by 0.5f, so each
							// following line moves down by half of lineOffset. The base offset is
							// half the gap between the layer's base size and the tile size.
							Sprite.DrawString( font ?? Sprite.DefaultFont, pageLine, decorativeTile.Position + fixedLeftTopBorder + 0.5f * new Vector2( Sprite.Layers[ decorativeTile.Layer ].Base.Width - decorativeTile.Width, Sprite.Layers[ decorativeTile.Layer ].Base.Height - Sprite.Layers[ decorativeTile.Layer ].Viewport.IsometricTranslation.X.X / Sprite.Layers[ decorativeTile.Layer ].Viewport.IsometricTranslation.Y.Y * decorativeTile.Height + line * lineOffset ), Sprite.HorizontalAlignment.Left, Sprite.VerticalAlignment.Top, color, decorativeTile.Rotation, scale * decorativeTile.Scale, decorativeTile.Layer + 1 );
						}
				}
			}

			public void SetText( string text, Vector2 leftTopBorder, Vector2 rightBottomBorder )
			{
				this.leftTopBorder = leftTopBorder;
				this.rightBottomBorder = rightBottomBorder;
				// When GetPages returns null, the previous pages are kept.
				pages = GetPages( Font, TextScale, text, decorativeTile, leftTopBorder, rightBottomBorder ) ?? pages;
			}

			private Vector2 leftTopBorder = Microsoft.Xna.Framework.Vector2.Zero;
			private Vector2 rightBottomBorder = Microsoft.Xna.Framework.Vector2.Zero;
			private System.Collections.Generic.List<System.Collections.Generic.List<string>> pages = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();

			private readonly DecorativeTile decorativeTile;
		}
		#endregion

		/// <summary>
		/// Orders spots by the number formed by the leading digits of their file names, so
		/// "3_a.lvl" sorts before "12_b.lvl", unlike string order. A name without leading digits
		/// becomes an empty string, and int.Parse then throws FormatException.
		/// </summary>
		private static int CompareSpots( GroupsDescription.Group.Spot lhs, GroupsDescription.Group.Spot rhs )
		{
			var arr = new[] { PathGetFileName( lhs.Name ), PathGetFileName( rhs.Name ) };
			for ( int i = 0; i < arr.Length; i++ )
			{
				int j = 0;
				while ( j < arr[ i ].Length && arr[ i ][ j ] >= '0' && arr[ i ][ j ] <= '9' )
					j++;
				arr[ i ] = arr[ i ].Substring( 0, j );
			}
			return int.Parse( arr[ 0 ] ).CompareTo( int.Parse( arr[ 1 ] ) );
		}

		private void ChangeSpeed( Slider slider )
		{
			// The slider value is multiplied by ten with a floor of 0.1: value 0 gives 0.1 steps
			// per second and 0.5 gives 5.
			SimulationStepsPerSecond = Math.Max( 0.1f, 10.0f * slider.Value );
			// Animation follows the new speed only in the Start or Resume states; otherwise it is
			// set to zero so paused animations stay frozen.
			SetAnimationSpeed( ( GameState == GameStates.Start || GameState == GameStates.Resume ) ? SimulationStepsPerSecond : 0.0f );
		}

		private static void gj() { }
	}
}
