/*
 * Draws one game object as a set of Sprites whose DrawOrder encodes depth: a slice in bits 21 and
 * up, a vertical screen position in bits 10 to 20, an order within the slice in bits 6 to 9 and a
 * horizontal position in bits 0 to 5, all plus a per-batch offset. SetAnimation turns a name into
 * content files through Parse, caches them per folder and name, and gives each slice file to a
 * matching or new sprite. SetPosition rewrites the position bits. A static DrawEnds handler raises
 * ScreenChange when a layer's visible area moves, so visible batches resort.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
	/// <summary>
	/// This class is used to draw & sort Sprites.
	/// Sprites can hover in front of other sprites or behind them, depending on their position along the horizontal axis and their position along the vertical axis.
	/// </summary>
	public abstract class SortedSpriteBatch : DrawableGameComponent
	{
		/// <summary>
		/// Toggles the horizontal sorting direction.
		/// </summary>
		public enum HorizontalSortingOrderValue
		{
			/// <summary>Sprites further to the left are drawn in front.</summary>
			LeftToRight = -1,
			/// <summary>Sprites further to the right are drawn in front.</summary>
			RightToLeft = +1
		}
		/// <summary>
		/// Height of one draw-order band; every slice value is a multiple of it, and masking with
		/// ~(Slice - 1) separates the slice from the low 21 bits.
		/// </summary>
		const Int32 Slice = 1 << 21;
		/// <summary>This static field defines the sorting algorithm.</summary>
		public static HorizontalSortingOrderValue HorizontalSortingOrder = HorizontalSortingOrderValue.RightToLeft;

		/// <summary>
		/// When true, each sprite SetAnimation adds is checked against a fixed list of animation
		/// names with per-name sprite limits, and any other case calls BreakHere.
		/// </summary>
		public static bool checkAnimationSliceCount = false;
		/// <summary>
		/// Per-animation speed factors keyed by the name without "_Idle"; null or a missing key
		/// means a factor of 1.
		/// </summary>
		public static Dictionary<string, Single> AnimationSpeedMultipliers = null;
		/// <summary>
		/// Searched by SetAnimation only when the instance's own content folder gives no matching
		/// files.
		/// </summary>
		public static string DefaultContentFolder = "";
		static readonly Random Random = new Random();

		#region accessCache
		public static void ClearCache() { accessCache.Clear(); }
		/// <summary>
		/// Folder plus name maps to animation number, then to file key (folder, name and postFix),
		/// then to slice value and order. A name without files is cached as an empty map before
		/// searching, so it is not looked up again until ClearCache.
		/// </summary>
		static readonly Dictionary<string, Dictionary<Int32, Dictionary<string, Int32[]>>> accessCache = new Dictionary<string, Dictionary<Int32, Dictionary<string, Int32[]>>>();
		#endregion
		#region notifyDesiredScreenCoordinatesChanged
		static event Action ScreenChange;
		static Vector2[][] screens = new Vector2[0][];
		/// <summary>
		/// Visible min and max corners keyed by layer index, refilled after each draw, while
		/// screens keeps the previous corners per layer to detect change. While this is empty,
		/// before the first draw ends, SetPosition leaves draw orders alone.
		/// </summary>
		static readonly Dictionary<Int32, Vector2[]> screenMinMax = new Dictionary<Int32, Vector2[]>();

		/// <summary>
		/// After each draw, transforms the viewport's corners into each layer's space through
		/// FromViewport. A change in layer count reallocates screens with null entries, which
		/// counts as a change, so the first draw with any layer raises ScreenChange.
		/// </summary>
		static SortedSpriteBatch() { Game.Instance.DrawEnds += gameTime =>
		{
			Vector2 screenSize = new Vector2(Game.Instance.GraphicsDevice.Viewport.Width, Game.Instance.GraphicsDevice.Viewport.Height);
			Boolean changed = false;
			if(Sprite.Layers.Count != screens.Length) screens = new Vector2[Sprite.Layers.Count][];
			Int32 index = 0;
			screenMinMax.Clear();
			foreach(var l in Sprite.Layers) {
				Vector2 screen = Vector2.Transform(Vector2.Zero, l.FromViewport), screenMax = Vector2.Transform(screenSize, l.FromViewport);
				if(screens[index] == null || screens[index][0] != screen || screens[index][1] != screenMax) {
					changed = true;
					screens[index] = new Vector2[] { screen, screenMax };
				}
				screenMinMax[l.Index] = screens[index];
				index++;
			}
			if(changed && ScreenChange != null) ScreenChange();
		};}

		void Resort() { SetPosition(Position); }
		#endregion

		#region Offset & Animation
		/// <summary>
		/// Added to every sprite's DrawOrder; every bit test subtracts it first, and
		/// OnDrawOrderChanged sets it.
		/// </summary>
		Int32 drawOrderOffset = 0;
		#endregion
		/// <summary>
		/// This name is used to find the animations of this object.
		/// </summary>
		public readonly string Name;
		/// <summary>Tells the game where to look for SpriteSheets.</summary>
		public readonly string ContentFolder = "";
		Single animationSpeedMultiplier = 1;
		/// <summary>
		/// Tells whether the Resort listener is attached to ScreenChange.
		/// 	If the user has disabled spriteBatch.Visible, we need to make sure the listener gets detached.
		/// </summary>
		bool resortAttached = true;
		/// <summary>
		/// This list contains all sprites that are used by a specific spriteBatch.
		/// </summary>
		readonly List<Sprite> sprites = new List<Sprite>();
		String _animation;
		Single _animationSpeed = 1;
		Vector2 _position = Vector2.Zero;
		public readonly Sprite.SpriteBlendState Blending = new Sprite.SpriteBlendState();
		/// <summary>
		/// Once the last tracked sprite has ended, the batch goes back to its idle animation if it
		/// can, otherwise Animation is cleared; untracked sprites are ignored.
		/// </summary>
		void SpriteAnimationEnded(Sprite sprite)
		{
			if(animatedSprites.Count > 0 && animatedSprites.Remove(sprite) && animatedSprites.Count == 0)
				if(canIdle) SetAnimation(Name + "_Idle", 1, 0, 1, false);
				else Animation = null;
		}

		#region static bool Parse( string& name, out string postFix, out Int32 animationNumber, out Int32 sliceIndex, out Int32 orderInSlice, out Int32 frameNumber, out Int32 endFrameNumber )
		/// <summary>
		/// Slices define on what depth an animated sprite is created.
		/// </summary>
		public static class Slices
		{
			/// <summary>
			/// Slice bases in multiples of 1 &lt;&lt; 21, with no 3 &lt;&lt; 21. Parse matches name
			/// parts against these field names without regard to case and returns the field's list
			/// position, which SetAnimation maps back to the value.
			/// </summary>
			public const Int32 Floor			= 0,
				Shallow			= 1 << 21,
				ShallowOverlay0	= 2 << 21,
				Upright			= 4 << 21,
				UprightOverlay0	= 5 << 21,
				UprightOverlay1	= 6 << 21,
				UprightOverlay2	= 7 << 21;
		}
		/// <summary>
		/// Built on the first Parse call, in the order reflection returns the fields; sliceIndex is
		/// an index into it.
		/// </summary>
		static ReadOnlyCollection<KeyValuePair<string, Int32>> slicesNamesAndValues = null;
		/// <summary>
		/// Use this function to decompose strings in a number of meaningful pieces.
		/// </summary>
		public static bool Parse(ref string name, out string postFix, out Int32 animationNumber, out Int32 sliceIndex, out Int32 orderInSlice, out Int32 frameNumber, out Int32 endFrameNumber)
		{
			if(slicesNamesAndValues == null) {
				List<KeyValuePair<string, Int32>> namesAndValues = new List<KeyValuePair<String, Int32>>();
				foreach(var fi in typeof(Slices).GetFields()) try { namesAndValues.Add(new KeyValuePair<String, Int32>(fi.Name, (Int32) fi.GetValue(null))); } catch(Exception){}
				slicesNamesAndValues = namesAndValues.AsReadOnly();
			}
			animationNumber = -1; sliceIndex = -1; orderInSlice = -1; frameNumber = -1; endFrameNumber = -1;
			Int32[] animation = { -1 }, slice = { -1 }, order = { -1 }, frame = { -1 }, endFrame = { -1 };
			string stem = name;
			// Strips a trailing separator and integer from stem, writing the integer through the
			// one-element array. The round-trip check rejects numbers that don't print back the
			// same, so "Door_05" is left whole.
			Func<KeyValuePair<Int32[], Char>, bool> takeNumber = data =>
			{
				Int32 value = -1;
				string rest = stem;
				Int32 index = rest.LastIndexOf(data.Value);
				if(index != -1
				&& Int32.TryParse(rest.Substring(index + 1), out value)
				&& (rest = rest.Substring(0, index)) + data.Value + value == stem
				) { stem = rest; data.Key[0] = value; return true; }
				return false;
			};
			// A frame range such as "_5-9" is kept only if both numbers parse; otherwise both are
			// undone and parsing restarts from the full name.
			if(!takeNumber(new KeyValuePair<Int32[], Char>(endFrame, '-')) || !takeNumber(new KeyValuePair<Int32[], Char>(frame, '_'))) {
				stem = name;
				frame[0] = -1;
				endFrame[0] = -1;
			}
			string withoutSlice = stem;
			// Tries "_SliceName_order", also taking a frame after it if none was taken yet; when
			// no slice name precedes the number, everything taken here is rolled back.
			if(takeNumber(new KeyValuePair<Int32[], Char>(order, '_'))) {
				bool frameTaken = false;
				if(frame[0] == -1) {
					Int32 candidate = order[0];
					if(takeNumber(new KeyValuePair<Int32[], Char>(order, '_'))) {
						frameTaken = true;
						frame[0] = candidate;
					}
				}
				for(Int32 i = 0; i < slicesNamesAndValues.Count; i++)
					if(Game.EndsWith(stem.ToLower(), "_" + slicesNamesAndValues[i].Key.ToLower())) {
						slice[0] = i;
						stem = stem.Substring(0, stem.Length - slicesNamesAndValues[i].Key.Length - 1);
						break;
					}
				if(slice[0] == -1) {
					if(frameTaken) frame[0] = -1;
					stem = withoutSlice;
					order[0] = -1;
				}
			}
			// The last remaining number is the animation; if no frame was taken and another number
			// precedes it, the pair reads as animation then frame, so "Door_2_5" gives animation 2
			// and frame 5.
			if(takeNumber(new KeyValuePair<Int32[], Char>(animation, '_')) && frame[0] == -1) {
				Int32 candidate = animation[0];
				if(takeNumber(new KeyValuePair<Int32[], Char>(animation, '_')))
					frame[0] = candidate;
			}
			// A lone trailing number is a frame: "Exit_Idle_4" gives stem "Exit_Idle", frame 4 and
			// an empty postFix.
			if(animation[0] != -1 && slice[0] == -1 && order[0] == -1 && frame[0] == -1 && endFrame[0] == -1) {
				frame[0] = animation[0]; animation[0] = -1;
			}
			// postFix keeps the animation and slice parts but not frames: "Door_2_Upright_3_5-9"
			// gives stem "Door", postFix "_2_Upright_3" and frames 5 to 9.
			postFix = (animation[0] != -1 ? "_" + animation[0] : "") + (slice[0] != -1 && order[0] != -1 ? "_" + slicesNamesAndValues[slice[0]].Key + "_" + order[0] : "");
			string recomposed = stem + postFix + (frame[0] != -1 ? "_" + frame[0] + (endFrame[0] != -1 ? "-" + endFrame[0] : "") : "");
			// Recomposing the parts must give the input back, ignoring case; on failure the
			// outputs stay -1 and name is unchanged.
			if(recomposed.ToLower() != name.ToLower()) {postFix = ""; return false;}
			animationNumber = animation[0]; sliceIndex = slice[0]; orderInSlice = order[0]; frameNumber = frame[0]; endFrameNumber = endFrame[0];
			name = stem;
			return true;
		}
		#endregion
		#region bool SetAnimation(string name, Single lengthInSeconds )
		/// <summary>
		/// Set when the constructor found an "_Idle" animation; the batch then returns to it
		/// whenever its animation ends or is cleared.
		/// </summary>
		bool canIdle;
		readonly List<Sprite> animatedSprites = new List<Sprite>();
		/// <returns>An item can have multiple sprites. With this method you can set the desired animation on all owned sprites.</returns>
		public virtual bool SetAnimation(string name, Single lengthInSeconds, Single start, Single end, Boolean loop)
		{					
			string contentFolder = ContentFolder;
			if(!String.IsNullOrEmpty(name) && name.StartsWith("@")) {
				contentFolder = "";
				name = name.Substring(1);
			}
			Boolean set = false;
			if(!String.IsNullOrEmpty(name)) {
				var allAccessTypes = (Dictionary<Int32, Dictionary<string, Int32[]>>) null;
				if(!accessCache.TryGetValue(contentFolder + name, out allAccessTypes)) {
					Int64 ticks = Game.ElapsedTicks;
					Game.CheckPreloading();
					accessCache[contentFolder + name] = allAccessTypes = new Dictionary<Int32, Dictionary<string, Int32[]>>();
					foreach(string folder in new string[2]{contentFolder, DefaultContentFolder}) {
						foreach(string f in Game.Instance.GetFiles(folder + name, null)) {
							var file = f;
							string postFix;
							Int32 ani, slc, odr, frm, endFrm;
							// Only files whose parsed stem equals folder plus name count, so
							// longer names returned by GetFiles are skipped; a file without a
							// slice part gets slice 0 and order 0.
							if(Parse(ref file, out postFix, out ani, out slc, out odr, out frm, out endFrm) && (folder + name).ToLower() == file.ToLower()) {
								Dictionary<string, Int32[]> accessTypes = null;
								if(!allAccessTypes.TryGetValue(ani, out accessTypes))
									allAccessTypes[ani] = accessTypes = new Dictionary<string, Int32[]>();
								accessTypes[folder + name + postFix] = slc == -1 || odr == -1 ? new Int32[2] : new Int32[2] { slicesNamesAndValues[slc].Value, odr };
							}
						}
						// Stops after the first folder when something was found, when both folders
						// are equal, or when the own folder is empty.
						if(contentFolder == DefaultContentFolder || allAccessTypes.Count > 0 || String.IsNullOrEmpty(contentFolder)) break;
					}
					if(ticks != -1) ((GameApp) Game).BuildingTicks += Game.ElapsedTicks - ticks;
				}
				if(allAccessTypes.Count > 0) {
					Sprite lastConstructedSprite = null;
					Dictionary<string, Int32[]> access = null;
					// With several animation numbers, one group is picked at random by enumerating
					// up to that index.
					var randomIndex = allAccessTypes.Count > 1 ? Random.Next(allAccessTypes.Count) : 0;
					foreach(var types in allAccessTypes) {
						access = types.Value;
						if(randomIndex-- == 0) break;
					}
					List<Sprite> spritesEmpty = null;
					var keysToRemove = new List<KeyValuePair<string, Int32[]>>();
					foreach(var animation in access) {
						Sprite s = null;
						// Reuses a sprite with no texture yet (the placeholder), any sprite for
						// "Empty", or one whose slice and order bits match this file; otherwise
						// one new sprite copying the batch's settings is built and offered to the
						// following files until one accepts it.
						foreach(var sp in sprites)
							if(sp.Texture == null || (name == "Empty" && String.IsNullOrEmpty(contentFolder)) || (sp.DrawOrder - drawOrderOffset & ~(Slice - 1)) == animation.Value[0] && (sp.DrawOrder - drawOrderOffset & 0xF << 6) == (animation.Value[1] << 6)) {
								s = sp;
								break;
							}
						if(s == null) {
							if(lastConstructedSprite == null) {
								lastConstructedSprite = new Sprite(null) {
									Blending = Blending,
									Color = this.Color,
									Layer = Layer,
									AnimationSpeed = AnimationSpeed,
									Scale = this.Scale,
									TilingHorizontal = this.TilingHorizontal,
									TilingVertical = this.TilingVertical
								};
							}
							s = lastConstructedSprite;
						}
						// On the first success all sprites are snapshotted, and each one that gets
						// no file in this pass is switched to "Empty" afterwards.
						if(s.SetAnimation(animation.Key, s.Texture != null ? new Vector2(s.Texture.Width, s.Texture.Height) : Vector2.Zero, lengthInSeconds, start, end, loop)) {
							set = true;
							Animation = name;
							if(spritesEmpty == null) {
								spritesEmpty = new List<Sprite>();
								foreach(var sp in sprites) spritesEmpty.Add(sp);
							}
							// Only the base and idle animations load a real texture, from the file
							// key or else from the first file found for _0 to _11; other
							// animations get Sprite.EmptyTexture.
							if(s.Texture == null && name != "Empty") {
								if(name == Name || name == Name + "_Idle") {
									s.Texture = Game.ContentLoad<TextureSections>(animation.Key);
									if(s.Texture == null)
										for(Int32 loopi = 0; loopi < 12 && s.Texture == null; loopi++)
											foreach(string file in Game.Instance.GetFiles(animation.Key + "_" + loopi, null))
												if((s.Texture = Game.ContentLoad<TextureSections>(file)) != null)
													break;
								}
								else
									s.Texture = Sprite.EmptyTexture;
								if(s.Texture == null) Game.BreakHere(Game.BreakReason.SortedSpriteBatchImageNotFound);
							}
							if(!animatedSprites.Contains(s)) animatedSprites.Add(s);
							spritesEmpty.Remove(s);
							// A new sprite joins sprites only after it accepted an animation.
							if(s == lastConstructedSprite) {
								s.AnimationEnded += SpriteAnimationEnded;
								sprites.Add(s); lastConstructedSprite = null;
								if(checkAnimationSliceCount)
									if(name == "CrateInHoleOpen_DoEffect"
										|| name == "DoorClosed_Color"
										|| name == "DoorOpen_Color"
										|| name == "DoorOpen_Color_Idle"
										|| name == "Exit_Idle"
										|| name == "FurEggInExit_Left_DoEffect"
										|| name == "Obstacle_DoEffect"
										|| name.StartsWith("RegrowingMushrooms_DoEffect_")
										|| name == "RobotInExit_Up_DoEffect"
										|| name == "SwitchedToggleSwitch"
										|| name.StartsWith("SwitchedToggleSwitch_Color_DoEffect_")
										|| name == "ToggleSwitch"
										|| name.StartsWith("ToggleSwitch_Color_DoEffect_"))
										{ if(sprites.Count > 2) Game.BreakHere(Game.BreakReason.SortedSpriteBatchAnimationSliceCount); }
									else if(name == "Decoration\\AttachedDecorativeTiles\\ExitEffects\\ExitEffect_Idle"
										|| name == "DoorClosed_Color_DoEffect"
										|| name == "DoorOpen_Color_DoEffect")
										{ if(sprites.Count > 3) Game.BreakHere(Game.BreakReason.SortedSpriteBatchAnimationSliceCount); }
									else if(name == "DoorClosed"
										|| name == "DoorOpen"
										|| name == "DoorOpen_Idle")
										{ if(sprites.Count > 4) Game.BreakHere(Game.BreakReason.SortedSpriteBatchAnimationSliceCount); }
									else if(name == "DoorClosed_DoEffect"
										|| name == "DoorOpen_DoEffect")
										{ if(sprites.Count > 6) Game.BreakHere(Game.BreakReason.SortedSpriteBatchAnimationSliceCount); }
									else Game.BreakHere(Game.BreakReason.SortedSpriteBatchAnimationSliceCount);

							}
							// Writing slice plus order shifted by 6 plus offset clears the
							// position bits, which SetPosition restores at the end; BreakHere runs
							// if the bits differ before or after the write.
							if(name != "Empty" || !String.IsNullOrEmpty(contentFolder)) {
								if(name == "Empty") Game.BreakHere(Game.BreakReason.SortedSpriteBatchEmptyAnimation);
								if((s.DrawOrder - drawOrderOffset & ~(Slice - 1)) != animation.Value[0] || (s.DrawOrder - drawOrderOffset & 0xF << 6) != (animation.Value[1] << 6)) Game.BreakHere(Game.BreakReason.SortedSpriteBatchDrawOrderMismatch0);
								s.DrawOrder = (animation.Value[0] + (animation.Value[1] << 6)) + drawOrderOffset;
								if((s.DrawOrder - drawOrderOffset & ~(Slice - 1)) != animation.Value[0] || (s.DrawOrder - drawOrderOffset & 0xF << 6) != (animation.Value[1] << 6)) Game.BreakHere(Game.BreakReason.SortedSpriteBatchDrawOrderMismatch1);
							}
						} else keysToRemove.Add(animation);
					}
					// Rejected files are dropped from the cached group after the loop, since it
					// can't change while enumerated; later calls skip them.
					foreach(var ktr in keysToRemove)
						access.Remove(ktr.Key);
					if(lastConstructedSprite != null) { lastConstructedSprite.Dispose(); lastConstructedSprite = null; }
					if(set) {
						foreach(var sp in spritesEmpty) sp.SetAnimation("Empty", sp.Texture != null ? new Vector2(sp.Texture.Width, sp.Texture.Height) : Vector2.Zero, lengthInSeconds, start, end, loop);
						float ownSpeed = AnimationSpeed;
						string multiplierName = name;
						if(Game.EndsWith(multiplierName, "_Idle")) multiplierName = multiplierName.Substring(0, multiplierName.Length - "_Idle".Length);
						// TryGetValue writes into the field and leaves 0 on a miss, so 1 is set
						// after it; "Door_Idle" uses the "Door" factor.
						if(AnimationSpeedMultipliers == null || !AnimationSpeedMultipliers.TryGetValue(multiplierName, out animationSpeedMultiplier)) animationSpeedMultiplier = 1;
						foreach(var sp in sprites) sp.AnimationSpeed = ownSpeed * animationSpeedMultiplier;
						SetPosition(Position);
					}
				}
			} else {
				// A null or empty name clears the state and is passed to every sprite; the result
				// is true if any sprite accepted it.
				Animation = null;
				animatedSprites.Clear();
				foreach(var sp in sprites)
					set |= sp.SetAnimation(name, sp.Texture != null ? new Vector2(sp.Texture.Width, sp.Texture.Height) : Vector2.Zero, lengthInSeconds, start, end, loop);
			}
			return set;
		}
		#endregion

		public new Game Game { get { return base.Game as Game; } }

		#region public string Animation
		public string Animation { get { return _animation ?? ""; } private set { _animation = value; } }
		#endregion
		#region public virtual Single AnimationSpeed
		/// <summary>Defines how fast animations in the spriteBatch are played.</summary>
		public virtual Single AnimationSpeed { get { return _animationSpeed; }
			set {
				_animationSpeed = value;
				foreach(var sp in sprites)
					sp.AnimationSpeed = value * animationSpeedMultiplier;
			}
		}
		#endregion
		#region public virtual Color Color
		/// <summary>The color to tint the sprites with.</summary>
		public virtual Color Color {
			get { return sprites[0].Color; }
			set {
				foreach(var sp in sprites)
					sp.Color = value;
			}
		}
		#endregion

		#region public Single Width
		/// <summary>Returns the width of the widest sprite.</summary>
		public virtual Single Width {
			get {
				Single t = 0;
				foreach(var sp in sprites) t = Math.Max(t, sp.Width);
				return t;
			}
		}
		#endregion
		#region public Single Height
		/// <summary>Returns the height of the highest sprite.</summary>
		public virtual Single Height {
			get {
				Single t = 0;
				foreach(var sp in sprites) t = Math.Max(t, sp.Height);
				return t;
			}
		}
		#endregion
		#region public virtual Int32 Layer
		public virtual Int32 Layer {
			get { return sprites[0].Layer; }
			set {
				if(Layer != value) {
					foreach(var sp in sprites)
						sp.Layer = value;
					SetPosition(Position);
				}
			}
		}
		#endregion
		#region TilingHorizontal
		public Sprite.TilingHorizontalValue TilingHorizontal { get { return sprites[0].TilingHorizontal; }
			set {
				if(TilingHorizontal != value) {
					foreach(var sp in sprites)
						sp.TilingHorizontal = value;
				}
			}
		}
		#endregion
		#region TilingVertical
		public Sprite.TilingVerticalValue TilingVertical { get { return sprites[0].TilingVertical; }
			set {
				if(TilingVertical != value) {
					foreach(var sp in sprites)
						sp.TilingVertical = value;
				}
			}
		}
		#endregion
		#region protected virtual Vector2 SortPosition
		/// <remarks>
		/// Derived classes can override this property to depth sort by another point than Position.
		/// </remarks>
		protected virtual Vector2 SortPosition { get { return Position; } }
		#endregion
		#region public virtual Vector2 Position
		/// <summary>Returns the current depth sorted position of this object.</summary>
		public virtual Vector2 Position { get { return _position; }
			set {
				if(Position != value) {
					SetPosition(value);
				}
			}
		}
		/// <summary>
		/// Sets every sprite's position and, keeping slice and order bits, rebuilds its position
		/// bits. The sort point, with X negated for LeftToRight and half the layer's Base size
		/// added, is taken relative to the visible min corner, clamped to the visible size and
		/// scaled to 11 bits of Y and 6 of X. Example: visible size 1280 by 720 and point 640, 360
		/// give Y 1023 (1023.5 truncated) and X 31 (31.5 truncated).
		/// </summary>
		void SetPosition(Vector2 value) { foreach(Sprite sp in sprites) { sp.Position = _position = value;
			if(!Single.IsNaN(Position.X) && screenMinMax.Count > 0) {
				Vector2 screen = screenMinMax[sp.Layer][0];
				Vector2 screenSz = screenMinMax[sp.Layer][1] - screen;
				Vector2 sortPosition = SortPosition;
				sortPosition = new Vector2((Int32) HorizontalSortingOrder * sortPosition.X, sortPosition.Y) + 0.5f * new Vector2(Sprite.Layers[sp.Layer].Base.Width, Sprite.Layers[sp.Layer].Base.Height) - screen;
				// Slice outranks Y, Y outranks order and order outranks X, so within a slice
				// greater Y wins over order unless both Y values scale to the same step.
				sp.DrawOrder = drawOrderOffset
					+ (sp.DrawOrder - drawOrderOffset & (~(Slice - 1) | 0xF << 6))
					+ ((Int32) (MathHelper.Clamp(sortPosition.Y, 0, screenSz.Y) * (0x7FF / screenSz.Y)) << 10)
					+ (Int32) (MathHelper.Clamp(sortPosition.X, 0, screenSz.X) * (0x3F / screenSz.X));
			}}} 
		#endregion
		#region Rotation
		public Single Rotation { get { return sprites[0].Rotation; }
			set {
				foreach(var spr in sprites) spr.Rotation = value;
			}
		}
		#endregion
		#region Scale
		public Vector2 Scale { get { return sprites[0].Scale; }
			set {
				foreach(var spr in sprites) spr.Scale = value;
			}
		}
		#endregion

		/// <summary>
		/// Reading DisplayMode only probes the graphics device; if that throws
		/// InvalidOperationException, Initialize is called at once. Resort is attached here,
		/// matching resortAttached starting true.
		/// </summary>
		SortedSpriteBatch() : base(Game.Instance) {
			Game.Components.Add(this);
			try { var t = GraphicsDevice.DisplayMode; } catch(InvalidOperationException) { Initialize(); }
			ScreenChange += Resort;
		}

		/// <summary>Creates a new instance of a sortedSpriteBatch object.</summary>
		/// <remarks>This constructor generates 1 placeholder sprite, so that always a first sprite exists.</remarks>
		public SortedSpriteBatch(string name, string contentFolder) : this() {
			Name = name	?? GetType().Name;
			// Placeholder with no texture, which SetAnimation reuses for the first file it loads.
			var s = new Sprite(null) { Blending = Blending };
			s.AnimationEnded += SpriteAnimationEnded;
			sprites.Add(s);
			// A null folder loads nothing. Otherwise the base animation starts and is replaced by
			// "_Idle" if that exists, and only then is canIdle set.
			if(contentFolder != null) {
				ContentFolder = contentFolder;
				if(!String.IsNullOrEmpty(Name)) {
					SetAnimation(Name, 1, 0, 1, false);
					SetAnimation(Name + "_Idle", 1, 0, 1, false);
					if(Animation == Name + "_Idle") canIdle = true;
				}
			}
		}
		public override void Draw(GameTime gameTime)
		{
			if(canIdle && String.IsNullOrEmpty(Animation)) SetAnimation(Name + "_Idle", 1, 0, 1, false);
			base.Draw(gameTime);
		}

		bool _disposed;
		bool disposed { get { return _disposed; } set { if(_disposed != value) if((_disposed = value) == true) base.Dispose(); } }
		protected override void Dispose(bool disposing)
		{
			// Detaches Resort first so the static event stops referencing this batch.
			_disposed = true;
			ScreenChange -= Resort;
			foreach(var sp in sprites) 
				sp.Dispose();
			Game.Components.Remove(this);
			base.Dispose(disposing);
		}
		protected override void OnVisibleChanged(object sender, EventArgs args)
		{
			foreach(var sp in sprites)
				sp.Visible = Visible;
			base.OnVisibleChanged(sender, args);
			// Hidden batches stop listening to ScreenChange; showing again reattaches and resorts
			// at once to catch up on missed changes.
			if(Visible && !resortAttached) {
				ScreenChange += Resort;
				resortAttached = true;
				Resort();
			}
			if(!Visible && resortAttached) { ScreenChange -= Resort; resortAttached = false; }
		}
		protected override void OnDrawOrderChanged(object sender, EventArgs args)
		{
			base.OnDrawOrderChanged(sender, args);
			// Removes the old offset, then sets it to DrawOrder minus the lowest slice base among
			// the sprites, at least 0. Example: sprites in Floor and Upright with DrawOrder 100
			// give offset 100; sprites only in Shallow (2097152) with DrawOrder 5 give 0.
			Int32? s = null;
			foreach(var sp in sprites)
				if(!s.HasValue || s > (sp.DrawOrder - drawOrderOffset & ~(Slice - 1)))
					s = (sp.DrawOrder - drawOrderOffset & ~(Slice - 1));
			if(s.HasValue) {
				foreach(var sp in sprites)
					sp.DrawOrder = sp.DrawOrder - drawOrderOffset;
				drawOrderOffset = Math.Max(0, DrawOrder - s.Value);
				foreach(var sp in sprites)
					sp.DrawOrder = sp.DrawOrder + drawOrderOffset;
			}
			SetPosition(Position);
		}
	}
}
