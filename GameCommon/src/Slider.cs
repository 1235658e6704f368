/*
 * A draggable slider that holds a value from 0 to 1 along a horizontal or vertical axis. Update
 * grabs fingers that land on the bar or on its handle, then follows them while they stay on
 * either. The touch position is converted into the slider's unrotated local frame to compute the
 * value. Fingers already down elsewhere are remembered in lastTouchLocations so they cannot grab
 * the slider by sliding onto it. Draw renders the bar and then the handle offset by the current
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Game;

namespace Game
{
    public class Slider : Control
    {
        /// <summary>
        /// Starts at the middle of the range.
        /// </summary>
        private float _value = 0.5f;
        public float Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Clamps before comparing, so ValueChanged fires only on a real change. For
                // example, setting 1.5 while the value is already 1 raises nothing.
                if (_value != MathHelper.Clamp(value, 0f, 1f))
                {
                    _value = MathHelper.Clamp(value, 0f, 1f);
                    if (ValueChanged != null)
                        ValueChanged(this);
                }
            }
        }

        public enum DirectionValue { Horizontal, Vertical }
        public DirectionValue Direction;

        public event Action<Slider> ValueChanged;

        /// <summary>
        /// May be null; without it there is no handle to hit-test or draw.
        /// </summary>
        readonly TextureSections TextureHandle;
        /// <summary>
        /// IDs that were down last frame and were not holding the slider; these cannot start a
        /// drag.
        /// </summary>
        private readonly List<int> lastTouchLocations = new List<int>();
        /// <summary>
        /// IDs currently dragging the slider, in the order they grabbed it.
        /// </summary>
        private readonly List<int> pushedTouchLocations = new List<int>();
        public Slider(TextureSections texture, TextureSections textureDisabled, TextureSections textureHandle) : base(texture, textureDisabled) { TextureHandle = textureHandle; }

        public override void Update(GameTime gameTime)
        {
            // Starts from the current value, so the value stays the same when no finger is
            // dragging.
            float value = Value;
            Vector2 dimensions = Vector2.Zero;
            Vector2 handlePosition = Vector2.Zero;
            // Grabbing new fingers needs an active, visible and enabled slider, but the following
            // loop still updates fingers that are already dragging.
            if (Game.IsActive && Visible && Enabled)
            {
                if (Texture != null && TextureHandle != null)
                {
                    // Scales the handle's texture size into control units. Example: Width 200, bar
                    // texture 400 wide and handle texture 40 wide gives a handle 20 wide.
                    dimensions = new Vector2(Width, Height) * new Vector2(TextureHandle.Width, TextureHandle.Height) / new Vector2(Texture.Width, Texture.Height);
                    // Handle centre relative to LeftTop, moved to the middle of the cross axis
                    // below.
                    handlePosition = Value * new Vector2(Width, Height);
                    if (Direction == DirectionValue.Horizontal)
                        handlePosition.Y = 0.5f * Height;
                    else
                        handlePosition.X = 0.5f * Width;
                    // Halved to half-extents for the box around the handle centre.
                    dimensions *= 0.5f;
                }
                foreach (TouchLocation touchLocation in Input.TouchLocations)
                {
                    // The touch is moved into layer space, made relative to LeftTop, rotated by
                    // minus Rotation and moved back, so it can be tested against the unrotated
                    // handle box.
                    ContainmentType handleContains = new BoundingBox(new Vector3(LeftTop + handlePosition - dimensions, 0f), new Vector3(LeftTop + handlePosition + dimensions, 0f)).Contains(new Vector3(global::Game.Game.Rotate(Vector2.Transform(touchLocation.Position, Sprite.Layers[Layer].FromViewport) - LeftTop, MathHelper.ToRadians(-Rotation)) + LeftTop, 0f));
                    if (touchLocation.State == TouchLocationState.Pressed || touchLocation.State == TouchLocationState.Moved)
                    {
                        // If the button is following a finger, don't bother
                        if (!lastTouchLocations.Contains(touchLocation.Id))
                        {
                            // If the button is not following a finger, try to attach to a finger on specifically the handle
                            if (Contains(Vector2.Transform(touchLocation.Position, Sprite.Layers[Layer].FromViewport)) || ((dimensions != Vector2.Zero) && (handleContains == ContainmentType.Intersects || handleContains == ContainmentType.Contains)))
                            {
                                // Keeps each ID in the list at most once.
                                if (!pushedTouchLocations.Contains(touchLocation.Id))
                                    pushedTouchLocations.Add(touchLocation.Id);
                            }
                        }
                    }
                }
            }
            // Index-based so entries can be removed while the loop runs.
            for (int a = 0; a < pushedTouchLocations.Count; a++)
            {
                bool found = false;
                foreach (TouchLocation touchLocation in Input.TouchLocations)
                {
                    // If a finger on the slider was found
                    if (pushedTouchLocations[a] == touchLocation.Id)
                    {
                        // Calculate value
                        Vector2 touchPosition = global::Game.Game.Rotate(Vector2.Transform(touchLocation.Position, Sprite.Layers[Layer].FromViewport) - LeftTop, MathHelper.ToRadians(-Rotation));
                        // Position along the axis divided by its length. Example: a touch 150
                        // units right of LeftTop on a slider 200 wide gives 0.75.
                        if (Direction == DirectionValue.Horizontal)
                            value = touchPosition.X / Width;
                        else
                            value = touchPosition.Y / Height;

                        // Detect if the mouse did not hold, or did not select, the handle
                        ContainmentType handleContains = new BoundingBox(new Vector3(LeftTop + handlePosition - dimensions, 0f), new Vector3(LeftTop + handlePosition + dimensions, 0f)).Contains(new Vector3(global::Game.Game.Rotate(Vector2.Transform(touchLocation.Position, Sprite.Layers[Layer].FromViewport) - LeftTop, MathHelper.ToRadians(-Rotation)) + LeftTop, 0f));
                        // A finger that leaves both the bar and the handle is dropped after this
                        // frame's value has been computed.
                        if (!Contains(Vector2.Transform(touchLocation.Position, Sprite.Layers[Layer].FromViewport)) && ((dimensions == Vector2.Zero) || (handleContains != ContainmentType.Intersects && handleContains != ContainmentType.Contains)))
                            break;

                        // Confirm that the finger is still on the slider
                        found = true;
                        break;
                    }
                }
                // If a finger was removed from the slider
                if (!found)
                {
                    // The decrement keeps the next entry from being skipped after the list shifts
                    // down.
                    pushedTouchLocations.RemoveAt(a);
                    a -= 1;
                }
            }
            // When several fingers are dragging, the value from the last one in the list is used.
            Value = Math.Max(0f, Math.Min(1f, value));

            // Move last finger locations to what is on the touch panel now, minus what is being held (example: press slider with finger A, then put another finger B on slider, then hold off finger A)
            lastTouchLocations.Clear();
            // Dragging fingers are left out, so a finger keeps control of the slider after others
            // lift.
            foreach (TouchLocation touchLocation in Input.TouchLocations)
                if (!pushedTouchLocations.Contains(touchLocation.Id))
                    lastTouchLocations.Add(touchLocation.Id);

            base.Update(gameTime);
        }
        /// <summary>
        /// The texture swap lasts only for this call; the original texture is restored at the end.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            TextureSections textureStore = Texture;
            if (!Enabled && TextureDisabled != null) Texture = TextureDisabled;
            base.Draw(gameTime);
            // The offset is zero at Value 0.5 and plus or minus half the length at the ends.
            // Example: Value 0.25 with Width 200 gives an offset of -50 along X.
            if (TextureHandle != null)
                DrawTextureAtOffset(TextureHandle, (Value - 0.5f) * (Direction == DirectionValue.Horizontal ? Width * Vector2.UnitX : Height * Vector2.UnitY), Color.White);
            Texture = textureStore;
        }
    }
}
