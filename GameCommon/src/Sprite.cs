/*
 * Places textures, animation frames, text and line strips on numbered layers and renders them in
 * one pass when Game.Instance raises DrawEnds. A Sprite component, or one of the static Draw
 * methods, turns a position, alignment, rotation and scale into a DrawDescription in layer
 * coordinates and appends it to the draw list of that layer's LayerSpriteBatch. The handler that
 * LayerSpriteBatch attaches to DrawEnds then walks the layers, sets scissor clipping and blend
 * states, applies each layer's ToViewport matrix, draws every queued description and empties the
 * lists. Layers are created on first use through the static Layers collection, and each LayerValue
 * is paired with a private InternalLayerValue that holds its matrices and batch. Frame animations
 * are texture lists found by file name, cached statically per name, and advanced by a normalized
 * position inside Draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace Game
{
    /// <summary>
    /// An instance adds itself to Game.Components when built and removes itself in Dispose; in
    /// between, each framework Draw call queues its current texture or animation frame and its text
    /// on the layer chosen by Layer.
    /// </summary>
    public class Sprite : DrawableGameComponent
    {
        /// <summary>
        /// Shared by every sprite and static draw; reading Layers[index] creates that layer and its
        /// internal pair if it does not exist yet.
        /// </summary>
        public static readonly LayerValue.Collection Layers = new LayerValue.Collection();

        /// <summary>
        /// Half the current viewport size, read fresh on every access so it follows resizes;
        /// ToViewport moves the base area's center to this point.
        /// </summary>
        protected static Vector3 ViewportCenter { get { return 0.5f * new Vector3(Game.Instance.GraphicsDevice.Viewport.Width, Game.Instance.GraphicsDevice.Viewport.Height, 0); } }

        public Game Game { get { return base.Game as Game; } }
        public string Animation { get { return _animation; } private set { _animation = value; } }
        private string _animation = "";
        /// <summary>
        /// Copied onto the cached description on every Draw; at render time a value other than None
        /// repeats the texture across the visible area in the flagged directions.
        /// </summary>
        public TilingHorizontalValue TilingHorizontal;
        public TilingVerticalValue TilingVertical;
        /// <summary>
        /// Compared by reference: a draw whose texture is this one counts as having no texture, and
        /// an animation frame equal to it gets no source rectangle.
        /// </summary>
        public static TextureSections EmptyTexture = null;
        /// <summary>
        /// Fallback for any draw with no font of its own; the DrawDescription constructor
        /// substitutes it.
        /// </summary>
        public static SpriteFont DefaultFont = null;
        public SpriteFont Font;
        /// <summary>
        /// Tint for the texture; TextColor below becomes the description's EndColor, which the
        /// render pass uses for text.
        /// </summary>
        public Color Color = Color.White;
        public HorizontalAlignment HorizontalAlign = HorizontalAlignment.Center;
        public VerticalAlignment VerticalAlign = VerticalAlignment.Center;
        /// <summary>
        /// An offset from the alignment anchor on the layer's base area rather than an absolute
        /// point; LeftTop_ shows how it is combined.
        /// </summary>
        public Vector2 Position = Vector2.Zero;
        /// <summary>
        /// In degrees; every use converts it with MathHelper.ToRadians.
        /// </summary>
        public float Rotation;
        /// <summary>
        /// Relative to the layer's base scale: the drawn size is Scale divided by
        /// Layers[Layer].Base.Scale times the texture size.
        /// </summary>
        private Vector2 _scale = Vector2.One;
        public Color TextColor = Color.White;
        public Vector2 TextScale = Vector2.One;
        public string Text;
        /// <summary>
        /// Multiplies the per-call advance of the animation; 2 plays the chosen range in half of
        /// the lengthInSeconds given to SetAnimation.
        /// </summary>
        public float AnimationSpeed = 1;

        /// <summary>
        /// Kept current by AdjustWidthHeight whenever Texture, Scale, Layer or the layer's base
        /// scale changes, so Width and Height are plain reads.
        /// </summary>
        private Vector2 _widthHeight = Vector2.Zero;
        private int _layer;
        /// <summary>
        /// layer and internalLayer always describe the current Layer; both are refreshed together
        /// when it changes.
        /// </summary>
        private LayerValue layer;
        private InternalLayerValue internalLayer;
        /// <summary>
        /// Size of one frame, taken from the first texture of the animation.
        /// </summary>
        private Vector2 animationFrameSize = Vector2.Zero;
        /// <summary>
        /// Frames of the playing animation in order; an empty list means no animation, and Draw
        /// falls back to Texture.
        /// </summary>
        private readonly List<TextureSections> frameAnimationTextures = new List<TextureSections>();
        private TextureSections _texture;
        public SpriteBlendState Blending = new SpriteBlendState();

        /// <summary>
        /// animationStart, animationEnd and animationPosition are fractions of the whole frame list
        /// in 0..1; a start greater than the end plays backward.
        /// </summary>
        private float animationEnd;
        private float animationFramesPerSecond;
        private bool animationLoop;
        private double animationPosition;
        private float animationStart;
        public event Action<Sprite> AnimationEnded;

        /// <summary>
        /// The raw values the cached description was built from; they are kept here because
        /// DrawDescription stores converted forms, such as Rotation in radians and Scale divided by
        /// the base scale, which cannot be compared with the sprite's fields directly.
        /// </summary>
        private DrawDescription defaultDrawDescription;
        private HorizontalAlignment defaultDrawDescriptionHorizontalAlign = HorizontalAlignment.Center;
        private VerticalAlignment defaultDrawDescriptionVerticalAlign = VerticalAlignment.Center;
        private float defaultDrawDescriptionRotation;
        private Vector2 defaultDrawDescriptionScale = Vector2.Zero;
        private Vector2 defaultDrawDescriptionWidthHeight = Vector2.Zero;
        private Vector2 defaultDrawDescriptionPosition = Vector2.Zero;

        private Sprite() : base(Game.Instance)
        {
            // Registering first lets the framework drive Update and Draw for this sprite.
            Game.Components.Add(this);
            // If reading the device's display mode throws InvalidOperationException, Initialize is
            // called here directly.
            try { var _ = GraphicsDevice.DisplayMode; }
            catch (InvalidOperationException) { Initialize(); }

            // _layer already starts at 0, so this assignment does not run the setter's body; the
            // next three lines do that work explicitly for layer 0.
            Layer = 0;
            // The self-assignment goes through the Layers indexer, which creates the layer on
            // first use; the Scale setter only acts on a changed value, so the scale stays as it
            // was.
            Layers[Layer].Base.Scale = Layers[Layer].Base.Scale;
            layer = Layers[Layer];
            internalLayer = InternalLayerValue.GetInternalLayer(layer);
            // ScaleChanged is a static delegate shared by all layers, so every sprite hears every
            // layer's change and AdjustWidthHeight ignores other layers.
            LayerValue.BaseValue.ScaleChanged += AdjustWidthHeight;
        }
        /// <summary>
        /// The private constructor finishes registration and layer 0 setup before Texture is
        /// assigned, so the first size is computed against layer 0.
        /// </summary>
        public Sprite(TextureSections texture) : this() { Texture = texture; }
        public event EventHandler<EventArgs> Disposed;
        protected override void Dispose(bool disposing)
        {
            // Unsubscribing first stops later base-scale changes from reaching a disposed sprite;
            // Disposed is raised last, after the component has left Game.Components.
            LayerValue.BaseValue.ScaleChanged -= AdjustWidthHeight;
            Visible = false;
            Game.Components.Remove(this);
            base.Dispose(disposing);
            if (Disposed != null) { Disposed(this, EventArgs.Empty); }
        }
        /// <summary>
        /// Only a real change recomputes the size; setting the same value does nothing.
        /// </summary>
        public Vector2 Scale { get { return _scale; } set { if (_scale != value) { _scale = value; AdjustWidthHeight(Layer); } } }
        public int Layer
        {
            get { return _layer; }
            set
            {
                // Same sequence as the constructor: touch the new layer so it exists, cache it and
                // its internal pair, then recompute the size against its base scale.
                if (_layer != value)
                {
                    _layer = value;
                    Layers[_layer].Base.Scale = Layers[_layer].Base.Scale;
                    layer = Layers[_layer];
                    internalLayer = InternalLayerValue.GetInternalLayer(layer);
                    AdjustWidthHeight(Layer);
                }
            }
        }
        /// <summary>
        /// Top-left corner of the unrotated box in layer coordinates, from the current alignment,
        /// rotation and size.
        /// </summary>
        public Vector2 LeftTop { get { return LeftTop_(Position, HorizontalAlign, VerticalAlign, Rotation, Layer, new Vector2(Width, Height)); } }
        /// <summary>
        /// Adds an alignment anchor on the base area to position and subtracts the rotated anchor
        /// point inside the box. Example, base 800x480, orientation Right, Right/Bottom alignment,
        /// size (100,50), position (0,0), rotation 0: anchor (800,480), point (100,50), result
        /// (700,430).
        /// </summary>
        private static Vector2 LeftTop_(Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, float rotation, int layer, Vector2 widthHeight)
        {
            // For Down and Up orientations the base area is turned a quarter, so edge anchors
            // shift by half the width/height difference; an 800x480 viewport gives (160,-160).
            // Other orientations give zero.
            var viewportLocation = Layers[layer].Viewport.Orientation == LayerValue.ViewportValue.OrientationValue.Down || Layers[layer].Viewport.Orientation == LayerValue.ViewportValue.OrientationValue.Up ?
                0.5f * new Vector2(Game.Instance.GraphicsDevice.Viewport.Width - Game.Instance.GraphicsDevice.Viewport.Height, Game.Instance.GraphicsDevice.Viewport.Height - Game.Instance.GraphicsDevice.Viewport.Width) : Vector2.Zero;
            var baseSize = new Vector2(Layers[layer].Base.Width, Layers[layer].Base.Height);
            Vector2 alignmentOffset = Vector2.Zero;
            // Any value outside the enum falls to the default label and is treated as Right, and
            // below as Bottom.
            switch (horizontalAlign)
            {
                case HorizontalAlignment.Left:
                    alignmentOffset.X = viewportLocation.X;
                    break;
                case HorizontalAlignment.Center:
                    alignmentOffset.X = baseSize.X * 0.5f;
                    break;
                case HorizontalAlignment.Right:
                default:
                    alignmentOffset.X = baseSize.X - viewportLocation.X;
                    break;
            }
            switch (verticalAlign)
            {
                case VerticalAlignment.Top:
                    alignmentOffset.Y = viewportLocation.Y;
                    break;
                case VerticalAlignment.Center:
                    alignmentOffset.Y = baseSize.Y * 0.5f;
                    break;
                case VerticalAlignment.Bottom:
                default:
                    alignmentOffset.Y = baseSize.Y - viewportLocation.Y;
                    break;
            }
            // Point inside the sprite that lands on the anchor: left/top edge adds nothing, Center
            // adds half the size, Right/Bottom adds the full size.
            var center = Vector2.Zero;
            switch (horizontalAlign)
            {
                case HorizontalAlignment.Center:
                    center.X = widthHeight.X * 0.5f;
                    break;
                case HorizontalAlignment.Right:
                default:
                    center.X = widthHeight.X;
                    break;
                case HorizontalAlignment.Left:
                    break;
            }
            switch (verticalAlign)
            {
                case VerticalAlignment.Center:
                    center.Y = widthHeight.Y * 0.5f;
                    break;
                case VerticalAlignment.Bottom:
                default:
                    center.Y = widthHeight.Y;
                    break;
                case VerticalAlignment.Top:
                    break;
            }

            // The inner anchor point is rotated before subtraction, so the sprite turns around its
            // anchor, not around its corner.
            return alignmentOffset + position - Game.Rotate(center, MathHelper.ToRadians(rotation));
        }
        public float Width { get { return _widthHeight.X; } }
        public float Height { get { return _widthHeight.Y; } }
        /// <summary>
        /// Example: a 64x32 texture with Scale (2,2) on a layer whose base scale is (2,2) gives
        /// 64x32; with no texture the size is zero, so Contains can only match the corner itself.
        /// </summary>
        private void AdjustWidthHeight(int layer) { if (layer == Layer) _widthHeight = Texture != null ? Vector2.One / Layers[Layer].Base.Scale * Scale * new Vector2(Texture.Width, Texture.Height) : Vector2.Zero; }
        public bool Contains(Vector2 p)
        {
            // The point is rotated back around LeftTop by -Rotation into the sprite's unrotated
            // frame, then tested against the axis-aligned box from LeftTop to LeftTop plus the
            // size, with every z at 0.
            var containment = new BoundingBox(new Vector3(LeftTop, 0), new Vector3(LeftTop + new Vector2(Width, Height), 0)).Contains(new Vector3(Game.Rotate(p - LeftTop, MathHelper.ToRadians(-Rotation)) + LeftTop, 0));
            // Both Contains and Intersects results count as inside.
            return containment == ContainmentType.Contains || containment == ContainmentType.Intersects;
        }
        /// <summary>Whether a point in screen coordinates lies on this sprite.</summary>
        public bool PointInside(Vector2 point) { return !float.IsNaN(point.X) && Contains(Vector2.Transform(point, Layers[Layer].FromViewport)); }
        /// <summary>
        /// True only when at least one of the eight rotated corners, four per sprite, lies within
        /// the other sprite according to Contains.
        /// </summary>
        public bool Intersects(Sprite other)
        {
            return other.Contains(LeftTop)
                || other.Contains(LeftTop + Game.Rotate(new Vector2(Width, 0), MathHelper.ToRadians(Rotation)))
                || other.Contains(LeftTop + Game.Rotate(new Vector2(Width, Height), MathHelper.ToRadians(Rotation)))
                || other.Contains(LeftTop + Game.Rotate(new Vector2(0, Height), MathHelper.ToRadians(Rotation)))
                || Contains(other.LeftTop)
                || Contains(other.LeftTop + Game.Rotate(new Vector2(other.Width, 0), MathHelper.ToRadians(other.Rotation)))
                || Contains(other.LeftTop + Game.Rotate(new Vector2(other.Width, other.Height), MathHelper.ToRadians(other.Rotation)))
                || Contains(other.LeftTop + Game.Rotate(new Vector2(0, other.Height), MathHelper.ToRadians(other.Rotation)));
        }
        /// <summary>
        /// A changed reference recomputes Width and Height; the cached description is compared
        /// separately in CreateDefaultDrawDescription.
        /// </summary>
        public TextureSections Texture { get { return _texture; } set { if (_texture != value) { _texture = value; AdjustWidthHeight(Layer); } } }
        /// <summary>
        /// Reuses the cached description when possible. A full rebuild happens when any layout
        /// input differs from what it was built with; a pure position change only shifts it;
        /// mutable fields are copied every call.
        /// </summary>
        private void CreateDefaultDrawDescription(TextureSections texture, Vector2 widthHeight)
        {
            // A description not yet Processed is still sitting in a layer's draw list, so it is
            // replaced rather than reused. The font is compared with Font ?? DefaultFont because
            // the constructor stores that substitution. A new texture of the same size keeps the
            // cache. Text sprites rebuild on any move because TextPosition is fixed at
            // construction.
            if (defaultDrawDescription == null || !defaultDrawDescription.Processed || defaultDrawDescription.Font != (Font ?? DefaultFont) || defaultDrawDescription.Text != Text
                || defaultDrawDescriptionHorizontalAlign != HorizontalAlign || defaultDrawDescriptionVerticalAlign != VerticalAlign
                || defaultDrawDescriptionRotation != Rotation || defaultDrawDescriptionScale != Scale || defaultDrawDescription.TextScale != TextScale || defaultDrawDescription.Layer != Layer || defaultDrawDescriptionWidthHeight != widthHeight
                || defaultDrawDescription.Blending != Blending
                || (defaultDrawDescription.Texture != texture && (defaultDrawDescription.Texture == null || texture == null || defaultDrawDescription.Texture.Width != texture.Width || defaultDrawDescription.Texture.Height != texture.Height))
                || !string.IsNullOrEmpty(Text) && defaultDrawDescriptionPosition != Position)
            {
                defaultDrawDescription = new DrawDescription(texture, Font, Text, Position, HorizontalAlign, VerticalAlign, Color, Rotation, Scale, TextScale, Layer, widthHeight, null, TextColor, TilingHorizontal, TilingVertical) { Blending = Blending };
                defaultDrawDescriptionHorizontalAlign = HorizontalAlign;
                defaultDrawDescriptionVerticalAlign = VerticalAlign;
                defaultDrawDescriptionRotation = Rotation;
                defaultDrawDescriptionScale = Scale;
                defaultDrawDescriptionWidthHeight = widthHeight;
                defaultDrawDescriptionPosition = Position;
            }
            else if (defaultDrawDescriptionPosition != Position)
            {
                // Moves the stored position through the layer's isometric matrix using the offset
                // saved at construction, without redoing alignment.
                defaultDrawDescription.SetPosition(Position, internalLayer);
                defaultDrawDescriptionPosition = Position;
            }
            // These fields are not part of the layout, so they are set on every call whether or
            // not the description was rebuilt.
            defaultDrawDescription.Color = Color;
            defaultDrawDescription.Texture = texture;
            defaultDrawDescription.TilingHorizontal = TilingHorizontal;
            defaultDrawDescription.TilingVertical = TilingVertical;
            defaultDrawDescription.InternalLayer = internalLayer;
        }
        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
            // Cleared first so a description left over from an animation draws its whole texture
            // when Texture is used again.
            if (defaultDrawDescription != null) { defaultDrawDescription.SourceRectangle = null; }
            if (frameAnimationTextures.Count > 0)
            {
                // With several textures each one is a frame; a single texture is counted in cells
                // of animationFrameSize, width cells times height cells.
                var frames = frameAnimationTextures.Count == 1 ? (int)(frameAnimationTextures[0].Width / animationFrameSize.X * (frameAnimationTextures[0].Height / animationFrameSize.Y)) : frameAnimationTextures.Count;
                // Example: with 10 frames, position 0.35 gives frame 3; position exactly 1 would
                // give 10, one past the end, so it is lowered to 9.
                var frame = (int)(animationPosition * frames);
                if (animationPosition == 1) { --frame; }
                // Only a single sheet needs an offset: X is the pixel column wrapped by the sheet
                // width and Y the row. Example, sheet width 256 and frame width 64, frame 5: X =
                // 320 % 256 = 64, Y = 320 / 256 = 1.25, and the source rectangle truncates that to
                // row 1.
                var textureOffset = frameAnimationTextures.Count == 1 ? new Vector2(frame * animationFrameSize.X % frameAnimationTextures[0].Width, frame * animationFrameSize.X / frameAnimationTextures[0].Width) : Vector2.Zero;
                var frameTexture = frameAnimationTextures[frameAnimationTextures.Count > 1 ? frame : 0];
                // The box size follows the frame, not Texture, scaled the same way as
                // AdjustWidthHeight.
                CreateDefaultDrawDescription(frameTexture, Vector2.One / Layers[Layer].Base.Scale * Scale * (frameAnimationTextures.Count == 1 ? animationFrameSize : new Vector2(frameAnimationTextures[frame].Width, frameAnimationTextures[frame].Height)));
                var frameSize = frameAnimationTextures.Count == 1 ? animationFrameSize : new Vector2(frameTexture.Width, frameTexture.Height);
                // The row index is truncated to an int before it is multiplied by the frame
                // height.
                if (EmptyTexture == null || frameTexture != EmptyTexture) { defaultDrawDescription.SourceRectangle = new Rectangle((int)textureOffset.X, (int)((int)textureOffset.Y * frameSize.Y), (int)frameSize.X, (int)frameSize.Y); }
                // Forward ranges end when the position reaches or passes the end, backward ranges
                // when it falls to or below it. The check comes before the advance, so the frame
                // at the end is drawn once before the animation loops or stops.
                if (animationStart <= animationEnd && animationPosition >= animationEnd || animationStart > animationEnd && animationPosition <= animationEnd)
                {
                    // Looping jumps back to the start fraction with no carry-over of the
                    // overshoot.
                    if (animationLoop) { animationPosition = animationStart; }
                    else
                    {
                        // Clearing the list makes the next Draw use Texture; the description built
                        // this call still shows the last frame. The event fires after the state is
                        // reset, so a handler may call SetAnimation again.
                        Animation = "";
                        frameAnimationTextures.Clear();
                        if (AnimationEnded != null) { AnimationEnded(this); }
                    }
                }
                else { animationPosition += (animationStart <= animationEnd ? 1 : -1) * AnimationSpeed * gameTime.ElapsedGameTime.TotalSeconds * animationFramesPerSecond / frames; }
                // The advance is AnimationSpeed times elapsed seconds times frames-per-second
                // divided by frame count. Example: 10 frames, range 0 to 1 over 2 seconds gives 5
                // per second; at 1/60 s per call the position grows by 1/120 and reaches 1 after
                // 120 calls. Clamping keeps it in 0..1.
                if (animationPosition < 0) { animationPosition = 0; }
                if (animationPosition > 1) { animationPosition = 1; }
            }
            else
            {
                CreateDefaultDrawDescription(Texture, new Vector2(Width, Height));
            }
            // TextColor goes to EndColor, which the render pass uses for text.
            defaultDrawDescription.EndColor = TextColor;
            // Marked pending before it is queued; the render pass sets it back to true after
            // drawing, and the static Draw sets it at once when there is nothing to draw.
            defaultDrawDescription.Processed = false;
            Draw(defaultDrawDescription);
        }
        /// <summary>
        /// Draws an extra texture laid out with this sprite's position, alignment, rotation, scale
        /// and box size, moved by offset; nothing is queued for a null texture or EmptyTexture. The
        /// description is new each call, so it is never cached.
        /// </summary>
        public void DrawTextureAtOffset(TextureSections texture, Vector2 offset, Color color)
        {
            if (texture != null)
            {
                var drawDescription = new DrawDescription(texture, null, null, Position, HorizontalAlign, VerticalAlign, color, Rotation, Scale, TextScale, Layer, new Vector2(Width, Height), null, color, TilingHorizontal, TilingVertical);
                if ((EmptyTexture == null || drawDescription.Texture != EmptyTexture))
                {
                    // The shift is the offset divided by PixelScale, plus the stored Center, minus
                    // half the texture's scaled size, rotated by the sprite's rotation and scaled
                    // back by PixelScale, so the offset turns with the sprite.
                    drawDescription.Position += Game.Rotate(offset / TextureSections.PixelScale + drawDescription.Center - 0.5f * drawDescription.Scale * new Vector2(drawDescription.Texture.Width, drawDescription.Texture.Height), drawDescription.Rotation) * TextureSections.PixelScale;
                    Draw(drawDescription);
                }
            }
        }
        /// <summary>
        /// NaN for widthHeight tells DrawDescription to size the box from the texture itself; the
        /// same color is passed as start and end color.
        /// </summary>
        public static void DrawTexture(TextureSections texture, Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color color, float rotation, Vector2 scale, int layer)
        {
            Draw(new DrawDescription(texture, null, null, position, horizontalAlign, verticalAlign, color, rotation, scale, Vector2.One, layer, new Vector2(float.NaN, float.NaN), null, color, TilingHorizontalValue.None, TilingVerticalValue.None));
        }
        public static void DrawTexture(TextureSections texture, Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color color, float rotation, Vector2 scale, int layer, TilingHorizontalValue tilingHorizontal, TilingVerticalValue tilingVertical)
        {
            Draw(new DrawDescription(texture, null, null, position, horizontalAlign, verticalAlign, color, rotation, scale, Vector2.One, layer, new Vector2(float.NaN, float.NaN), null, color, tilingHorizontal, tilingVertical));
        }
        /// <summary>
        /// Forwards with no tiling; the box is sized from the measured text.
        /// </summary>
        public static void DrawString(SpriteFont font, string text, Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color color, float rotation, Vector2 scale, int layer)
        {
            DrawString(font, text, position, horizontalAlign, verticalAlign, color, rotation, scale, layer, TilingHorizontalValue.None, TilingVerticalValue.None);
        }
        public static void DrawString(SpriteFont font, string text, Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color color, float rotation, Vector2 scale, int layer, TilingHorizontalValue tilingHorizontal, TilingVerticalValue tilingVertical)
        {
            Draw(new DrawDescription(null, font, text, position, horizontalAlign, verticalAlign, color, rotation, scale, Vector2.One, layer, new Vector2(float.NaN, float.NaN), null, color, tilingHorizontal, tilingVertical));
        }
        /// <summary>
        /// Two-point form of the private overload; startColor colors the first vertex and endColor
        /// the other.
        /// </summary>
        public static void DrawLine(Vector2 start, Vector2 end, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color startColor, Color endColor, int layer)
        {
            DrawLine(new[] { start, end }, horizontalAlign, verticalAlign, startColor, endColor, layer);
        }
        /// <summary>
        /// Single-color form: the same color is used for every vertex.
        /// </summary>
        public static void DrawLine(Vector2[] points, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color color, int layer)
        {
            DrawLine(points, horizontalAlign, verticalAlign, color, color, layer);
        }
        private static void DrawLine(Vector2[] points, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color startColor, Color endColor, int layer)
        {
            // Fewer than two points draws nothing. The first point becomes the description's
            // position, and the points go through alignment with a zero-size box.
            if (points != null && points.Length > 1)
            {
                Draw(new DrawDescription(null, null, null, points[0], horizontalAlign, verticalAlign, startColor, 0, Vector2.One, Vector2.One, layer, new Vector2(float.NaN, float.NaN), points, endColor, TilingHorizontalValue.None, TilingVerticalValue.None));
            }
        }
        private static void Draw(DrawDescription drawDescription)
        {
            // Only descriptions with something visible are queued: a texture other than
            // EmptyTexture, non-empty text with a font, or points. Static draws carry no
            // InternalLayer and look it up from their layer index. Anything else is marked
            // processed at once so the sprite cache can reuse it.
            if (drawDescription.Texture != null && (EmptyTexture == null || drawDescription.Texture != EmptyTexture) || !string.IsNullOrEmpty(drawDescription.Text) && drawDescription.Font != null || drawDescription.Points != null)
            {
                (drawDescription.InternalLayer ?? InternalLayerValue.GetInternalLayer(Layers[drawDescription.Layer])).SpriteBatch.Draw(drawDescription);
            }
            else { drawDescription.Processed = true; }
        }
        /// <summary>
        /// Texture lists per animation name, shared by all sprites and kept until ClearCache,
        /// including empty lists for names that found no files.
        /// </summary>
        private static readonly Dictionary<string, List<TextureSections>> animations = new Dictionary<string, List<TextureSections>>();
        /// <summary>
        /// After this, the next SetAnimation for any name scans the files and loads the textures
        /// again.
        /// </summary>
        public static void ClearCache() { animations.Clear(); }
        /// <summary>
        /// Returns true when an animation was started or, for a null name, stopped; an empty name
        /// does nothing and returns false. frameSize only feeds the consistency checks near the
        /// end.
        /// </summary>
        public bool SetAnimation(string name, Vector2 frameSize, float lengthInSeconds, float start, float end, bool loop)
        {
            var result = false;
            // A null name stops the animation; Texture is drawn from the next Draw on.
            if (name == null)
            {
                Animation = "";
                frameAnimationTextures.Clear();
                result = true;
            }
            else if (!string.IsNullOrEmpty(name))
            {
                List<TextureSections> animation = null;
                // Files are scanned only once per name; later calls reuse the cached list, even an
                // empty one.
                if (!animations.TryGetValue(name, out animation))
                {
                    animations[name] = animation = new List<TextureSections>();
                    var filePairs = new List<KeyValuePair<string, int[]>>();
                    // Each name returned by Game.Instance.GetFiles is compared in lower case,
                    // while the original string is kept alongside.
                    foreach (var file in Game.Instance.GetFiles(name, null).Select(file => new { Path = file, Name = file.ToLower() }))
                    {
                        // A file named exactly like the animation counts as a single image at
                        // frame 0.
                        if (name.ToLower() == file.Name) { filePairs.Add(new KeyValuePair<string, int[]>(name, new int[2])); }
                        else
                        {
                            var unsuffixedName = file.Name;
                            var lastFrame = -1;
                            var separatorIndex = unsuffixedName.LastIndexOf('-');
                            // A trailing '-' number is accepted only if it round-trips: for
                            // walk_2-05, "walk_2-" + 5 is "walk_2-5", which differs, so no last
                            // frame is taken.
                            if (separatorIndex != -1 && unsuffixedName.Length > separatorIndex + 1 && int.TryParse(unsuffixedName.Substring(separatorIndex + 1), out lastFrame) && unsuffixedName.Substring(0, separatorIndex + 1) + lastFrame == unsuffixedName)
                            {
                                unsuffixedName = unsuffixedName.Substring(0, separatorIndex);
                            }
                            else { lastFrame = -1; }
                            separatorIndex = unsuffixedName.LastIndexOf('_');
                            var firstFrame = -1;
                            // The same round-trip rule applies to the '_' number, which is the
                            // first frame.
                            if (separatorIndex != -1 && unsuffixedName.Length > separatorIndex + 1 && int.TryParse(unsuffixedName.Substring(separatorIndex + 1), out firstFrame) && unsuffixedName.Substring(0, separatorIndex + 1) + firstFrame == unsuffixedName)
                            {
                                // Rebuilding the whole name makes the part before '_' match the
                                // requested name exactly: for name walk, file walk_x_2 rebuilds as
                                // walk_2 and is skipped.
                                if ((name + "_" + firstFrame + (lastFrame != -1 ? "-" + lastFrame : "")).ToLower() == file.Name)
                                {
                                    if (lastFrame == -1) { lastFrame = firstFrame; }
                                    // A single number covers one frame. Ranges are stored low to
                                    // high, so walk_5-2 covers 2..5. The key keeps the caller's
                                    // casing for the prefix and the lower-cased suffix.
                                    filePairs.Add(new KeyValuePair<string, int[]>(name + file.Name.Substring(name.Length), new[] { Math.Min(firstFrame, lastFrame), Math.Max(firstFrame, lastFrame) }));
                                }
                            }
                        }
                    }
                    // Narrower ranges come first, and each frame slot is filled only once, so a
                    // single-frame file wins over a range covering the same index. Example: walk_2
                    // and walk_0-3 give slot 2 from walk_2 and slots 0, 1 and 3 from the range.
                    filePairs.Sort((lhs, rhs) => (lhs.Value[1] - lhs.Value[0]).CompareTo(rhs.Value[1] - rhs.Value[0]));
                    foreach (var filePair in filePairs)
                    {
                        TextureSections texture = null;
                        // A load that throws is ignored and that file is skipped.
                        try { texture = Game.ContentLoad<TextureSections>(filePair.Key); }
                        catch (Exception) { }
                        if (texture != null)
                        {
                            // The name is set only when the loader left it empty; the check
                            // against name_0 further down relies on it.
                            if (string.IsNullOrEmpty(texture.Name)) { texture.Name = filePair.Key; }
                            // Pads with nulls so the highest frame index of this file is a valid
                            // slot.
                            while (animation.Count <= filePair.Value[1]) { animation.Add(null); }
                            for (var i = filePair.Value[0]; i <= filePair.Value[1]; ++i) { if (animation[i] == null) { animation[i] = texture; } }
                        }
                    }
                }
                // Each empty slot takes the next filled slot after it, or, if there is none, the
                // first filled slot from the start. Example: [A, null, null, B] becomes [A, B, B,
                // B]; [A, null] becomes [A, A]. The cached list itself is changed, so this only
                // has work to do once.
                for (var i = 0; i < animation.Count; ++i)
                {
                    if (animation[i] == null)
                    {
                        for (var j = i + 1; j < animation.Count; ++j)
                        {
                            if (animation[j] != null)
                            {
                                animation[i] = animation[j];
                                break;
                            }
                        }
                        if (animation[i] == null)
                        {
                            for (var j = 0; j < i; ++j)
                            {
                                if (animation[j] != null)
                                {
                                    animation[i] = animation[j];
                                    break;
                                }
                            }
                        }
                        // A slot with no filled slot anywhere is removed, and i steps back so the
                        // shifted entry is examined.
                        if (animation[i] == null)
                        {
                            animation.RemoveAt(i);
                            --i;
                        }
                    }
                }
                // With no frames the result stays false and any previous animation keeps playing.
                if (animation.Count > 0)
                {
                    Animation = name;
                    frameAnimationTextures.Clear();
                    // The frames are copied into this sprite's own list, so clearing it when the
                    // animation ends leaves the cache intact.
                    frameAnimationTextures.AddRange(animation);
                    result = true;
                    animationEnd = MathHelper.Clamp(end, 0, 1);
                    animationFrameSize = new Vector2(animation[0].Width, animation[0].Height);
                    // Frames per second over the chosen range. Example: 8 frames, range 0 to 1, 2
                    // seconds gives 4; Draw divides by the frame count, so the range always takes
                    // lengthInSeconds at AnimationSpeed 1.
                    animationFramesPerSecond = frameAnimationTextures.Count * Math.Abs(end - start) / lengthInSeconds;
                    // Only for a single image not named name_0 with a non-zero frameSize:
                    // Game.BreakHere is called when frameSize differs from the image size, or when
                    // the rate differs from the one the image would give if cut into frameSize
                    // cells.
                    if (animation.Count == 1 && animation[0].Name != name + "_0" && frameSize != Vector2.Zero)
                    {
                        if (animationFrameSize != frameSize) { Game.BreakHere(Game.BreakReason.CombinedFrameImage); }
                        if (animationFramesPerSecond != frameAnimationTextures[0].Width * frameAnimationTextures[0].Height * Math.Abs(end - start) / (frameSize.X * frameSize.Y * lengthInSeconds)) { Game.BreakHere(Game.BreakReason.CombinedFrameImage); }
                    }
                    animationLoop = loop;
                    // The start is clamped like the end, and playback begins there.
                    animationPosition = animationStart = MathHelper.Clamp(start, 0, 1);
                }
            }
            return result;
        }
        public enum HorizontalAlignment { Left, Center, Right }
        public enum VerticalAlignment { Top, Center, Bottom }
        /// <summary>
        /// A snapshot of one draw request with everything converted to layer coordinates, queued in
        /// a layer's list and consumed by the DrawEnds handler. Most fields are readonly, so
        /// changes to layout need a new instance.
        /// </summary>
        private class DrawDescription
        {
            public TextureSections Texture;
            public readonly SpriteFont Font;
            public readonly string Text;
            public Vector2 Position;
            /// <summary>
            /// Half the box size divided by the caller's scale, so scale times Center is half the
            /// box.
            /// </summary>
            public readonly Vector2 Center;
            public readonly float Rotation;
            public readonly Vector2 Scale;
            public readonly Vector2 TextScale;
            public readonly Vector2 TextPosition;
            public readonly int Layer;
            public readonly Vector2 Origin;
            public readonly Vector2 TextMeasurements;
            public readonly Vector2[] Points;
            /// <summary>
            /// Vector from the caller's position to the rotated box center, kept so SetPosition can
            /// move the description without recomputing alignment.
            /// </summary>
            private readonly Vector2 offset;
            public Color Color;
            public Color EndColor;
            public TilingHorizontalValue TilingHorizontal;
            public TilingVerticalValue TilingVertical;
            public InternalLayerValue InternalLayer;
            public Rectangle? SourceRectangle;
            public SpriteBlendState Blending;
            /// <summary>
            /// False while queued in a layer list; true after the render pass has drawn it or when
            /// Draw found nothing to draw.
            /// </summary>
            public bool Processed;
            public DrawDescription(TextureSections texture, SpriteFont font, string text, Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color color, float rotation, Vector2 scale, Vector2 textScale, int layer, Vector2 widthHeight, Vector2[] points, Color endColor, TilingHorizontalValue tilingHorizontal, TilingVerticalValue tilingVertical)
            {
                Layer = layer;
                Font = font ?? DefaultFont;
                var baseScale = Layers[layer].Base.Scale;
                // The caller's scale relative to the layer's base scale: scale (1,1) on base scale
                // (2,2) gives (0.5,0.5).
                Scale = Vector2.One / baseScale * scale;
                TextScale = textScale;
                TextMeasurements = new Vector2(float.NaN, float.NaN);
                if (Font != null && text != null) { TextMeasurements = Font.MeasureString(text); }
                // A NaN width means the caller did not give a size. Measured text is used first, a
                // texture replaces it, and lines get zero. The result is scaled by Scale; with
                // none of these it stays NaN.
                if (float.IsNaN(widthHeight.X))
                {
                    if (Font != null && text != null) { widthHeight = TextMeasurements; }
                    if (texture != null) { widthHeight = new Vector2(texture.Width, texture.Height); }
                    if (float.IsNaN(widthHeight.X) && points != null) { widthHeight = Vector2.Zero; }
                    widthHeight *= Scale;
                }
                Texture = texture;
                Text = text;
                // rotation arrives in degrees; LeftTop_ below gets the degrees, while the stored
                // Rotation is in radians.
                Center = 0.5f * widthHeight / scale;
                Rotation = MathHelper.ToRadians(rotation);
                // LeftTop_ plus the rotated half box gives the box center, so Position is the
                // center of the box, where the origin below is placed.
                offset = LeftTop_(position, horizontalAlign, verticalAlign, rotation, layer, widthHeight) + Game.Rotate(scale * Center, Rotation) - position;
                // The isometric matrix is applied here, before the layer's ToViewport matrix is
                // applied at render time.
                Position = Vector2.Transform(offset + position, InternalLayerValue.GetInternalLayer(Layers[Layer]).IsometricTranslation);
                Color = color;
                // For a box sized from the texture this is the texture's middle: a 64x32 texture
                // gives (32,16), so it rotates about its center.
                Origin = Center * baseScale;
                // Each point goes through the same alignment as the position; for lines the box is
                // zero, so Center is zero and only the anchor and the isometric matrix move the
                // points.
                if (points != null)
                {
                    Points = new Vector2[points.Length];
                    for (var i = 0; i < points.Length; ++i)
                    {
                        Points[i] = Vector2.Transform(LeftTop_(points[i], horizontalAlign, verticalAlign, rotation, layer, widthHeight) + Game.Rotate(scale * Center, Rotation), InternalLayerValue.GetInternalLayer(Layers[Layer]).IsometricTranslation);
                    }
                }
                EndColor = endColor;
                TilingHorizontal = tilingHorizontal;
                TilingVertical = tilingVertical;
                if (Font != null && text != null)
                {
                    // Starts at Position, adds TextScale times Center only when the layer's base
                    // scale is not one, then adds the rotated difference between half the scaled
                    // box and half the scaled text measurement.
                    TextPosition = Position + TextScale * (Layers[layer].Base.Scale == Vector2.One ? Vector2.Zero : Center) + Game.Rotate(Scale * TextScale * Center - 0.5f * Scale * TextScale * TextMeasurements, Rotation);
                }
            }
            /// <summary>
            /// Only Position moves; TextPosition and Points keep their construction values, which
            /// is why text sprites are rebuilt on a move.
            /// </summary>
            public void SetPosition(Vector2 position, InternalLayerValue internalLayer)
            {
                Position = Vector2.Transform(position + offset, internalLayer.IsometricTranslation);
            }
        }
        /// <summary>
        /// Public settings of one layer: base size and scale, viewport orientation, movement and
        /// isometric axes, and clipping. Its private InternalLayer turns them into matrices.
        /// </summary>
        public class LayerValue
        {
            public readonly int Index;
            public readonly BaseValue Base;
            public readonly ViewportValue Viewport;
            /// <summary>
            /// Zero, or NaN in X, means no clipping; otherwise a size in base units, centred on the
            /// viewport and converted to a scissor rectangle when the layer is rendered.
            /// </summary>
            public Vector2 ClippingSize = Vector2.Zero;
            private readonly InternalLayerValue InternalLayer;
            /// <summary>
            /// BaseIndex is assigned before new BaseValue() because that constructor reads it to
            /// learn the index it reports through ScaleChanged.
            /// </summary>
            private LayerValue(InternalLayerValue internalLayer, int index) { BaseIndex = Index = index; Base = new BaseValue(); Viewport = new ViewportValue(this); InternalLayer = internalLayer; }
            private static int BaseIndex;
            /// <summary>
            /// Maps screen points back to layer coordinates by undoing ToViewport and then the
            /// isometric matrix, the reverse of the forward order.
            /// </summary>
            public Matrix FromViewport { get { return Matrix.Invert(InternalLayer.ToViewport) * Matrix.Invert(InternalLayer.IsometricTranslation); } }
            /// <summary>
            /// Layers keyed by any int, created on demand and kept for the life of the program.
            /// </summary>
            public class Collection
            {
                private readonly Dictionary<int, LayerValue> layers = new Dictionary<int, LayerValue>();
                private int lastIndex;
                private LayerValue lastLayer;
                public int Count { get { return layers.Count; } }
                public LayerValue this[int index]
                {
                    get
                    {
                        // lastIndex starts at 0 while lastLayer is still null, so the Count check
                        // keeps a first request for layer 0 from returning null. Repeated requests
                        // for the same index skip the dictionary.
                        if (layers.Count == 0 || lastIndex != index)
                        {
                            if (!layers.TryGetValue(index, out lastLayer))
                            {
                                // The InternalLayerValue constructor calls back to build the
                                // LayerValue with itself, so both halves refer to each other and
                                // the internal one is registered before this line returns.
                                layers.Add(index, lastLayer = new InternalLayerValue(internalLayer => new LayerValue(internalLayer, index)).Layer);
                                // The entries are re-added in ascending key order for the
                                // enumeration the draw pass uses to visit layers.
                                var sortedLayers = new List<KeyValuePair<int, LayerValue>>(layers.Count);
                                foreach (var pairs in layers) { sortedLayers.Add(pairs); }
                                sortedLayers.Sort((lhs, rhs) => lhs.Key.CompareTo(rhs.Key));
                                layers.Clear();
                                foreach (var pairs in sortedLayers) { layers.Add(pairs.Key, pairs.Value); }
                            }
                            lastIndex = index;
                        }
                        return lastLayer;
                    }
                }
                public IEnumerator<LayerValue> GetEnumerator() { return layers.Values.GetEnumerator(); }
            }
            public class BaseValue
            {
                private readonly int Index;
                /// <summary>
                /// Copies the index set by the LayerValue constructor just before this runs.
                /// </summary>
                public BaseValue() { Index = BaseIndex; }
                /// <summary>
                /// A static delegate shared by every layer; it is called with the index of the
                /// layer whose scale changed.
                /// </summary>
                public static Action<int> ScaleChanged;
                private float _width = float.NaN;
                /// <summary>
                /// NaN means unset, so the base area follows the current viewport size until a
                /// value is given; Height works the same way.
                /// </summary>
                public float Width { get { return !float.IsNaN(_width) ? _width : Game.Instance.GraphicsDevice.Viewport.Width; } set { _width = value; } }
                private float _height = float.NaN;
                public float Height { get { return !float.IsNaN(_height) ? _height : Game.Instance.GraphicsDevice.Viewport.Height; } set { _height = value; } }
                private Vector2 _scale = Vector2.One;
                /// <summary>
                /// Only a changed value raises ScaleChanged, which makes the self-assignments
                /// elsewhere harmless.
                /// </summary>
                public Vector2 Scale { get { return _scale; } set { if (_scale != value) { _scale = value; if (ScaleChanged != null) { ScaleChanged(Index); } } } }
            }
            public class ViewportValue
            {
                private readonly LayerValue Layer;
                public ViewportValue(LayerValue layer) { Layer = layer; IsometricTranslation = new IsometricTranslationValue(layer); }
                public readonly IsometricTranslationValue IsometricTranslation;
                private OrientationValue _orientation;
                /// <summary>
                /// The enum values are degrees, so the matrix turns by old minus new: Right (0) to
                /// Down (90) calls Rotate(-90). The argument is computed before the stored
                /// orientation changes.
                /// </summary>
                public OrientationValue Orientation { get { return _orientation; } set { if (_orientation != value) { Rotate((int)Orientation - (int)value); _orientation = value; } } }
                public Vector2 Scale = Vector2.One;
                public void Move(Vector2 offset)
                {
                    // The offset is multiplied by Scale over BaseScale, the inverse of the scale
                    // ToViewport applies, and negated. The components are then swapped or negated
                    // to match the orientation, and the translation is appended to the accumulated
                    // view matrix.
                    var v = -Scale / Layer.InternalLayer.BaseScale * offset;
                    Layer.InternalLayer._toViewport *= Matrix.CreateTranslation(new Vector3(Orientation == OrientationValue.Down ? new Vector2(-v.Y, v.X) : Orientation == OrientationValue.Left ? -v : Orientation == OrientationValue.Up ? new Vector2(v.Y, -v.X) : v, 0));
                }
                public void Rotate(float degree)
                {
                    // The angle is wrapped into -π..π and applied as a turn by -radian about the
                    // base center, composed onto the accumulated view matrix.
                    var radian = MathHelper.WrapAngle(MathHelper.ToRadians(degree));
                    Layer.InternalLayer._toViewport *= Matrix.CreateTranslation(-Layer.InternalLayer.BaseCenter) * Matrix.CreateRotationZ(-radian) * Matrix.CreateTranslation(Layer.InternalLayer.BaseCenter);
                }
                /// <summary>
                /// X and Y are the images of the unit axes; the defaults give the identity.
                /// </summary>
                public class IsometricTranslationValue
                {
                    private readonly LayerValue Layer;
                    public IsometricTranslationValue(LayerValue layer) { Layer = layer; }
                    private Vector2 _x = new Vector2(1, 0);
                    public Vector2 X { get { return _x; } set { if (_x != value) { _x = value; CreateIsometricTranslation(); } } }
                    private Vector2 _y = new Vector2(0, 1);
                    public Vector2 Y { get { return _y; } set { if (_y != value) { _y = value; CreateIsometricTranslation(); } } }
                    /// <summary>
                    /// Translates the base center to the origin, maps a point (x, y) to x·X + y·Y,
                    /// and translates back. BaseCenter is read only now, so a later change to the
                    /// base size leaves the matrix unchanged until X or Y is set again.
                    /// </summary>
                    private void CreateIsometricTranslation() { Layer.InternalLayer.IsometricTranslation = Matrix.CreateTranslation(-Layer.InternalLayer.BaseCenter) * new Matrix(X.X, X.Y, 0, 0, Y.X, Y.Y, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1) * Matrix.CreateTranslation(Layer.InternalLayer.BaseCenter); }
                }
                public enum OrientationValue { Right = 0, Down = 90, Left = 180, Up = 270 }
            }
        }
        /// <summary>
        /// Private half of a layer: its sprite batch, its isometric matrix and the accumulated view
        /// matrix, looked up from the public LayerValue through a static map.
        /// </summary>
        private class InternalLayerValue
        {
            public readonly LayerValue Layer;
            public readonly LayerSpriteBatch SpriteBatch;
            /// <summary>
            /// Registration happens right after the LayerValue exists and before the batch is
            /// created.
            /// </summary>
            public InternalLayerValue(Converter<InternalLayerValue, LayerValue> newLayerValue)
            {
                Layer = newLayerValue(this);
                internalLayers.Add(Layer, this);
                SpriteBatch = new LayerSpriteBatch();
            }
            private static readonly Dictionary<LayerValue, InternalLayerValue> internalLayers = new Dictionary<LayerValue, InternalLayerValue>();
            private static InternalLayerValue lastInternalLayerValue = null;
            /// <summary>
            /// One-entry cache over the static map; a layer that was never registered returns null.
            /// </summary>
            public static InternalLayerValue GetInternalLayer(LayerValue layer)
            {
                if (lastInternalLayerValue == null || lastInternalLayerValue.Layer != layer)
                {
                    lastInternalLayerValue = null;
                    internalLayers.TryGetValue(layer, out lastInternalLayerValue);
                }
                return lastInternalLayerValue;
            }
            private Matrix _isometricTranslation = Matrix.Identity;
            public Matrix IsometricTranslation { get { return _isometricTranslation; } set { _isometricTranslation = value; } }
            /// <summary>
            /// Accumulates every Move and Rotate; it is applied first in ToViewport, in layer
            /// units.
            /// </summary>
            public Matrix _toViewport = Matrix.Identity;
            public Matrix ToViewport
            {
                get
                {
                    // After the accumulated moves and turns, the base center is moved to the
                    // origin, scaled by BaseScale, divided by the viewport Scale (X and Y swapped
                    // for Down and Up) and placed at the viewport center. Example: base 800x480 on
                    // a 1600x960 viewport puts base point (400,240) at (800,480).
                    return _toViewport
                    * Matrix.CreateTranslation(-BaseCenter)
                    * Matrix.CreateScale(BaseScale)
                    * Matrix.CreateTranslation(BaseScale * ((Sprite.ViewportCenter - BaseScale * BaseCenter) / BaseScale + BaseCenter) - Sprite.ViewportCenter)
                    * Matrix.CreateScale(new Vector3(1, 1, 1) / new Vector3(Layer.Viewport.Orientation == LayerValue.ViewportValue.OrientationValue.Down || Layer.Viewport.Orientation == LayerValue.ViewportValue.OrientationValue.Up ? new Vector2(Layer.Viewport.Scale.Y, Layer.Viewport.Scale.X) : Layer.Viewport.Scale, 1))
                    * Matrix.CreateTranslation(Sprite.ViewportCenter);
                }
            }
            public float BaseScale
            {
                get
                {
                    // The largest uniform factor that fits the whole base area: a 1280x720
                    // viewport and an 800x480 base give min(1.6, 1.5) = 1.5.
                    return Math.Min(Game.Instance.GraphicsDevice.Viewport.Width / Layer.Base.Width, Game.Instance.GraphicsDevice.Viewport.Height / Layer.Base.Height);
                }
            }
            public Vector3 BaseCenter { get { return 0.5f * new Vector3(Layer.Base.Width, Layer.Base.Height, 0); } }
            /// <summary>
            /// Collects a layer's descriptions during the frame. The static handler below renders
            /// and clears all lists in layer order.
            /// </summary>
            public class LayerSpriteBatch
            {
                /// <summary>
                /// A static constructor runs once for the type, so the DrawEnds handler is attached
                /// once for all layers.
                /// </summary>
                static LayerSpriteBatch()
                {
                    BasicEffect basicEffect = null;
                    RasterizerState otherRasterizerState = null; // the state with the other scissor test, made once
                    defaultSpriteBlendState = new SpriteBlendState();
                    // A copy of NonPremultiplied with every field spelled out, so the per-draw
                    // comparison below can read each field.
                    defaultBlendState = new BlendState
                    {
                        AlphaBlendFunction = BlendState.NonPremultiplied.AlphaBlendFunction,
                        ColorBlendFunction = BlendState.NonPremultiplied.ColorBlendFunction,
                        AlphaDestinationBlend = BlendState.NonPremultiplied.AlphaDestinationBlend,
                        ColorDestinationBlend = BlendState.NonPremultiplied.ColorDestinationBlend,
                        AlphaSourceBlend = BlendState.NonPremultiplied.AlphaSourceBlend,
                        ColorSourceBlend = BlendState.NonPremultiplied.ColorSourceBlend,
                        BlendFactor = BlendState.NonPremultiplied.BlendFactor,
                        ColorWriteChannels = BlendState.NonPremultiplied.ColorWriteChannels,
                        ColorWriteChannels1 = BlendState.NonPremultiplied.ColorWriteChannels1,
                        ColorWriteChannels2 = BlendState.NonPremultiplied.ColorWriteChannels2,
                        ColorWriteChannels3 = BlendState.NonPremultiplied.ColorWriteChannels3,
                        MultiSampleMask = BlendState.NonPremultiplied.MultiSampleMask
                    };
                    Game.Instance.DrawEnds += delegate(GameTime gameTime)
                    {
                        // Declared inside the handler, so each frame starts from the default blend
                        // state and carries changes from one layer to the next.
                        var blendState = defaultBlendState;
                        foreach (var layer in Layers)
                        {
                            var internalLayer = GetInternalLayer(layer);
                            // Layers with nothing queued skip Begin/End and leave the scissor
                            // state as it is.
                            if (internalLayer.SpriteBatch.DrawCalls.Count > 0)
                            {
                                var clipping = new Rectangle(0, 0, internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width, internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height);
                                if (layer.ClippingSize != Vector2.Zero && !float.IsNaN(layer.ClippingSize.X))
                                {
                                    var viewportCenter = 0.5f * new Vector2(internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width, internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height);
                                    // Half the clip extent in pixels: the fit scale times
                                    // ClippingSize over two. Example: viewport 1600x960, base
                                    // 800x480 and ClippingSize (400,200) give (400,200), so the
                                    // clip is x 400..1200, y 280..680.
                                    var contentScale = 0.5f * Math.Min(internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width / layer.Base.Width, internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height / layer.Base.Height) * layer.ClippingSize;
                                    // Width and Height hold the right and bottom edges here; the
                                    // next two lines turn them into sizes, giving
                                    // (400,280,800,400) in the example above.
                                    clipping = new Rectangle(Math.Max(clipping.X, (int)(viewportCenter - contentScale).X), Math.Max(clipping.Y, (int)(viewportCenter - contentScale).Y), Math.Min(clipping.Width, (int)(viewportCenter + contentScale).X), Math.Min(clipping.Height, (int)(viewportCenter + contentScale).Y));
                                    clipping.Width = clipping.Width - clipping.X;
                                    clipping.Height = clipping.Height - clipping.Y;
                                }
                                // The scissor rectangle and rasterizer state are changed only when
                                // the rectangle differs from the current one.
                                if (internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.ScissorRectangle != clipping)
                                {
                                    internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.ScissorRectangle = clipping;
                                    // Scissor testing is wanted only when the rectangle is smaller
                                    // than the whole viewport; when the current state disagrees,
                                    // the rasterizer state is swapped.
                                    if (internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.ScissorTestEnable != (internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.ScissorRectangle != new Rectangle(0, 0, internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width, internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height)))
                                    {
                                        var rasterizerState = internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState;
                                        // The first swap builds a copy of the current state with
                                        // scissor testing flipped.
                                        internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState = otherRasterizerState ?? new RasterizerState
                                        {
                                            CullMode = internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.CullMode,
                                            DepthBias = internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.DepthBias,
                                            FillMode = internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.FillMode,
                                            MultiSampleAntiAlias = internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.MultiSampleAntiAlias,
                                            Name = internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.Name,
                                            SlopeScaleDepthBias = internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.SlopeScaleDepthBias,
                                            Tag = internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.Tag,
                                            ScissorTestEnable = !internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.ScissorTestEnable
                                        };
                                        // The state just replaced becomes the other one, so later
                                        // swaps alternate between the same two objects.
                                        otherRasterizerState = rasterizerState;
                                    }
                                }
                                // The batch is begun with the rasterizer state chosen above and
                                // the layer's ToViewport matrix, so every description in layer
                                // coordinates lands on screen.
                                internalLayer.SpriteBatch.SpriteBatch.Begin(SpriteSortMode.Deferred, blendState, null, null, internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState, null, internalLayer.ToViewport);
                                foreach (var draw in internalLayer.SpriteBatch.DrawCalls)
                                {
                                    // Descriptions without their own Blending, such as those from
                                    // the static draw methods, use the default state.
                                    var drawBlendState = draw.Blending ?? defaultSpriteBlendState;
                                    // Any field that differs ends the batch and begins a new one
                                    // with the matching state; runs of equal states share one
                                    // batch.
                                    if (blendState.AlphaBlendFunction != drawBlendState.BlendFunction || blendState.ColorBlendFunction != drawBlendState.BlendFunction || blendState.AlphaDestinationBlend != drawBlendState.DestinationBlend || blendState.ColorDestinationBlend != drawBlendState.DestinationBlend || blendState.AlphaSourceBlend != drawBlendState.SourceBlend || blendState.ColorSourceBlend != drawBlendState.SourceBlend || blendState.BlendFactor != drawBlendState.BlendFactor || blendState.ColorWriteChannels != drawBlendState.ColorWriteChannels || blendState.ColorWriteChannels1 != drawBlendState.ColorWriteChannels1 || blendState.ColorWriteChannels2 != drawBlendState.ColorWriteChannels2 || blendState.ColorWriteChannels3 != drawBlendState.ColorWriteChannels3 || blendState.MultiSampleMask != drawBlendState.MultiSampleMask)
                                    {
                                        internalLayer.SpriteBatch.SpriteBatch.End();
                                        // The key is built from field values, so SpriteBlendState
                                        // objects with equal contents share one cached BlendState.
                                        var name = "" + drawBlendState.BlendFunction + drawBlendState.DestinationBlend + drawBlendState.SourceBlend + drawBlendState.BlendFactor + drawBlendState.ColorWriteChannels + drawBlendState.ColorWriteChannels1 + drawBlendState.ColorWriteChannels2 + drawBlendState.ColorWriteChannels3 + drawBlendState.MultiSampleMask;
                                        if (!BlendStates.TryGetValue(name, out blendState))
                                        {
                                            BlendStates[name] = blendState = new BlendState();
                                            blendState.AlphaBlendFunction = blendState.ColorBlendFunction = drawBlendState.BlendFunction;
                                            blendState.AlphaDestinationBlend = blendState.ColorDestinationBlend = drawBlendState.DestinationBlend;
                                            blendState.AlphaSourceBlend = blendState.ColorSourceBlend = drawBlendState.SourceBlend;
                                            blendState.BlendFactor = drawBlendState.BlendFactor;
                                            blendState.ColorWriteChannels = drawBlendState.ColorWriteChannels;
                                            blendState.ColorWriteChannels1 = drawBlendState.ColorWriteChannels1;
                                            blendState.ColorWriteChannels2 = drawBlendState.ColorWriteChannels2;
                                            blendState.ColorWriteChannels3 = drawBlendState.ColorWriteChannels3;
                                            blendState.MultiSampleMask = drawBlendState.MultiSampleMask;
                                            // For Min and Max, the source and destination blends
                                            // are set to One.
                                            if (drawBlendState.BlendFunction == BlendFunction.Min || drawBlendState.BlendFunction == BlendFunction.Max) { blendState.AlphaDestinationBlend = blendState.ColorDestinationBlend = blendState.AlphaSourceBlend = blendState.ColorSourceBlend = Blend.One; }
                                        }
                                        internalLayer.SpriteBatch.SpriteBatch.Begin(SpriteSortMode.Deferred, blendState, null, null, internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState, null, internalLayer.ToViewport);
                                    }
                                    if (draw.Points != null)
                                    {
                                        // Made once on first use and kept in the closure.
                                        if (basicEffect == null)
                                        {
                                            basicEffect = new BasicEffect(internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice);
                                            basicEffect.VertexColorEnabled = true;
                                            basicEffect.View = Matrix.CreateLookAt(new Vector3(0f, 0f, 1f), Vector3.Zero, Vector3.Up);
                                        }
                                        // Pixel coordinates with y growing downward; the view
                                        // looks from z = 1 toward the origin.
                                        basicEffect.Projection = Matrix.CreateOrthographicOffCenter(0, internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width, internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height, 0, 1, float.PositiveInfinity);
                                        foreach (var pass in basicEffect.CurrentTechnique.Passes)
                                        {
                                            pass.Apply();
                                            var primitives = new VertexPositionColor[draw.Points.Length];
                                            var lineList = new short[draw.Points.Length];
                                            // Points were already passed through the isometric
                                            // matrix, so only ToViewport is applied here. Every
                                            // vertex gets EndColor, then the first is recolored
                                            // below.
                                            for (var i = 0; i < draw.Points.Length; ++i) { primitives[i] = new VertexPositionColor(new Vector3(Vector2.Transform(draw.Points[i], InternalLayerValue.GetInternalLayer(layer).ToViewport), 0), draw.EndColor); lineList[i] = (short)i; }
                                            primitives[0].Color = draw.Color;
                                            // A strip of n points has n - 1 segments. In Deferred
                                            // mode the batch renders at End, so these lines reach
                                            // the device before sprites queued since the last
                                            // Begin.
                                            internalLayer.SpriteBatch.SpriteBatch.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.LineStrip, primitives, 0, primitives.Length, lineList, 0, primitives.Length - 1);
                                        }
                                    }
                                    if (draw.Texture != null)
                                    {
                                        // Without tiling the texture is drawn once, at offset
                                        // zero.
                                        offsets = zeroOffsets;
                                        // Tiling needs a texture with non-zero width and height.
                                        if (draw.Texture.Width != 0 && draw.Texture.Height != 0 && (draw.TilingHorizontal != TilingHorizontalValue.None || draw.TilingVertical != TilingVerticalValue.None))
                                        {
                                            offsets = dynamicOffsets;
                                            offsets.Clear();
                                            // X and Y will hold the smallest tile indices and
                                            // Width/Height the largest, an inclusive range rather
                                            // than a size.
                                            var TilingRectangle = new Rectangle(int.MaxValue, int.MaxValue, int.MinValue, int.MinValue);
                                            var xphase = new[] { -1, 1 };
                                            var yphase = new[] { -1, 1 };
                                            foreach (var localOffsetX in xphase)
                                            {
                                                foreach (var localOffsetY in yphase)
                                                {
                                                    // For each viewport corner (plus or minus half the
                                                    // viewport), the pixel offset is converted to layer
                                                    // units, the draw position relative to the base
                                                    // center is added, the draw rotation is undone, and
                                                    // the sum is divided by the texture size, giving
                                                    // that corner in tile units.
                                                    var topLeft = Game.Rotate(0.5f * (new Vector2(localOffsetX * Game.Instance.GraphicsDevice.Viewport.Width, localOffsetY * Game.Instance.GraphicsDevice.Viewport.Height) / (Math.Min(Game.Instance.GraphicsDevice.Viewport.Width / layer.Base.Width, Game.Instance.GraphicsDevice.Viewport.Height / layer.Base.Height) * (Vector2.One / layer.Base.Scale))) / (draw.Scale * layer.Base.Scale / layer.Viewport.Scale) + (draw.Position - 0.5f * new Vector2(layer.Base.Width, layer.Base.Height)) / draw.Scale, -draw.Rotation) / new Vector2(draw.Texture.Width, draw.Texture.Height);
                                                    // Math.Floor(-t + 0.5) rounds the negated tile
                                                    // coordinate to a whole tile; the four corners widen
                                                    // the range.
                                                    TilingRectangle = new Rectangle((int)Math.Min(TilingRectangle.X, Math.Floor(-topLeft.X + 0.5f)),(int)Math.Min(TilingRectangle.Y, Math.Floor(-topLeft.Y + 0.5f)), (int)Math.Max(TilingRectangle.Width, Math.Floor(-topLeft.X + 0.5f)), (int)Math.Max(TilingRectangle.Height, Math.Floor(-topLeft.Y + 0.5f)));
                                                }
                                            }
                                            for (var x = TilingRectangle.X; x <= TilingRectangle.Width; ++x)
                                            {
                                                for (var y = TilingRectangle.Y; y <= TilingRectangle.Height; ++y)
                                                {
                                                    // Tile 0 is always kept; positive indices need Right
                                                    // or Down and negative ones Left or Up. Example:
                                                    // Right alone over x -2..3 keeps tiles 0..3.
                                                    if ((draw.TilingHorizontal & TilingHorizontalValue.Right) == 0 && x > 0) { continue; }
                                                    if ((draw.TilingHorizontal & TilingHorizontalValue.Left) == 0 && x < 0) { continue; }
                                                    if ((draw.TilingVertical & TilingVerticalValue.Down) == 0 && y > 0) { continue; }
                                                    if ((draw.TilingVertical & TilingVerticalValue.Up) == 0 && y < 0) { continue; }
                                                    offsets.Add(new Vector2(x, y));
                                                }
                                            }
                                        }
                                        foreach (var offset in offsets)
                                        {
                                            foreach (var section in draw.Texture)
                                            {
                                                // Each section is placed at its own offset plus the
                                                // tile offset, both rotated with the draw. The
                                                // origin is corrected by half the difference between
                                                // the section size and the full texture size, so all
                                                // sections turn about one common center. Sections
                                                // without a texture are skipped.
                                                if (section.Texture != null)
                                                    internalLayer.SpriteBatch.SpriteBatch.Draw(section.Texture, draw.Position + Game.Rotate(draw.Scale * section.Offset + offset * draw.Scale * new Vector2(draw.Texture.Width, draw.Texture.Height), draw.Rotation), section.Rectangle, draw.Color, draw.Rotation, draw.Origin + 0.5f * ((section.Rectangle.HasValue ? new Vector2(section.Rectangle.Value.Width, section.Rectangle.Value.Height) : new Vector2(section.Texture.Width, section.Texture.Height)) - new Vector2(draw.Texture.Width, draw.Texture.Height)), TextureSections.PixelScale * draw.Scale, SpriteEffects.None, 0);
                                            }
                                        }
                                    }
                                    // Text is drawn with EndColor: TextColor for sprites, and the
                                    // single given color for the static draws.
                                    if (draw.Text != null)
                                    {
                                        internalLayer.SpriteBatch.SpriteBatch.DrawString(draw.Font ?? DefaultFont, draw.Text, draw.TextPosition, draw.EndColor, draw.Rotation, draw.Origin, draw.Scale * draw.TextScale, SpriteEffects.None, 0);
                                    }
                                    // Marking it processed lets the owning sprite reuse or replace
                                    // the description on its next Draw.
                                    draw.Processed = true;
                                }
                                // The list is emptied before End, so the next frame starts with no
                                // leftover draws.
                                internalLayer.SpriteBatch.DrawCalls.Clear();
                                internalLayer.SpriteBatch.SpriteBatch.End();
                            }
                        }
                    };
                }
                /// <summary>
                /// Created with Game.Instance.GraphicsDevice when the layer is created, so the
                /// device must exist by then.
                /// </summary>
                private readonly SpriteBatch SpriteBatch = new SpriteBatch(Game.Instance.GraphicsDevice);
                private readonly List<DrawDescription> DrawCalls = new List<DrawDescription>();
                public void Draw(DrawDescription drawDescription) { DrawCalls.Add(drawDescription); }
                private static readonly SpriteBlendState defaultSpriteBlendState;
                private static readonly BlendState defaultBlendState;
                private static readonly Dictionary<string, BlendState> BlendStates = new Dictionary<string, BlendState>();
                /// <summary>
                /// Points at one of the two shared lists below: the single zero offset for plain
                /// draws, or dynamicOffsets, cleared and refilled for each tiled draw.
                /// </summary>
                private static List<Vector2> offsets;
                private static readonly List<Vector2> dynamicOffsets = new List<Vector2>();
                private static readonly List<Vector2> zeroOffsets = new List<Vector2>(new[] { Vector2.Zero });
            }
        }
        /// <summary>
        /// Blend settings for one sprite. A single function and a single source and destination
        /// blend are used for both color and alpha when converted to a BlendState. The defaults are
        /// taken from NonPremultiplied.
        /// </summary>
        public class SpriteBlendState
        {
            public Color BlendFactor { get { return _blendFactor; } set { _blendFactor = value; } }
            private Color _blendFactor = BlendState.NonPremultiplied.BlendFactor;
            public BlendFunction BlendFunction { get { return _blendFunction; } set { _blendFunction = value; } }
            private BlendFunction _blendFunction = BlendState.NonPremultiplied.AlphaBlendFunction;
            public Blend SourceBlend { get { return _sourceBlend; } set { _sourceBlend = value; } }
            private Blend _sourceBlend = BlendState.NonPremultiplied.AlphaSourceBlend;
            public Blend DestinationBlend { get { return _destinationBlend; } set { _destinationBlend = value; } }
            private Blend _destinationBlend = BlendState.NonPremultiplied.AlphaDestinationBlend;
            public ColorWriteChannels ColorWriteChannels { get { return _colorWriteChannels; } set { _colorWriteChannels = value; } }
            private ColorWriteChannels _colorWriteChannels = BlendState.NonPremultiplied.ColorWriteChannels;
            public ColorWriteChannels ColorWriteChannels1 { get { return _colorWriteChannels1; } set { _colorWriteChannels1 = value; } }
            private ColorWriteChannels _colorWriteChannels1 = BlendState.NonPremultiplied.ColorWriteChannels;
            public ColorWriteChannels ColorWriteChannels2 { get { return _colorWriteChannels2; } set { _colorWriteChannels2 = value; } }
            private ColorWriteChannels _colorWriteChannels2 = BlendState.NonPremultiplied.ColorWriteChannels;
            public ColorWriteChannels ColorWriteChannels3 { get { return _colorWriteChannels3; } set { _colorWriteChannels3 = value; } }
            private ColorWriteChannels _colorWriteChannels3 = BlendState.NonPremultiplied.ColorWriteChannels;
            public int MultiSampleMask { get { return _multiSampleMask; } set { _multiSampleMask = value; } }
            private int _multiSampleMask = BlendState.NonPremultiplied.MultiSampleMask;
        }
        /// <summary>
        /// Flags: LeftRight repeats both ways, as does UpDown below.
        /// </summary>
        [Flags]
        public enum TilingHorizontalValue { None = 0, Left = 1, Right = 2, LeftRight = 3 }
        [Flags]
        public enum TilingVerticalValue { None = 0, Up = 1, Down = 2, UpDown = 3 }
    }
}
