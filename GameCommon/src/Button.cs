/*
 * A clickable control that tracks fingers on the touch panel and mouse hover, plays sound effects
 * on each state change and raises Push when a press is released on the button. Update runs once
 * per frame and is the only place state changes. It compares the touch IDs inside the control this
 * frame with those from the previous frame to decide whether the button is pressed, released or
 * cancelled. Draw reads the resulting Pushed and Over flags to pick a texture for that frame only.
 * The fields wasEnabled and the two ID lists carry state from one frame to the next, so Update has
 * to run every frame for presses to be detected correctly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Audio;
using Game;

namespace Game
{
    public class Button : Control
    {
        /// <summary>
        /// Shared by every button, and passed as the volume argument of SoundEffect.Play, which
        /// expects a value from 0 to 1.
        /// </summary>
        public static float Volume = 1f;

        /// <summary>
        /// Either texture may be null, in which case Draw falls back to the base texture.
        /// </summary>
        public TextureSections TextureOver;
        public TextureSections TexturePush;
        public SoundEffect SoundEffectOver;
        public SoundEffect SoundEffectUnover;
        public SoundEffect SoundEffectPush;
        public SoundEffect SoundEffectUnpush;
        public SoundEffect SoundEffectAction;

        /// <summary>
        /// Recomputed at the end of each Update from the touches inside the button and wasEnabled.
        /// </summary>
        private bool _pushed;
        public bool Pushed
        {
            get { return _pushed; }
            private set { _pushed = value; }
        }

        private bool _over;
        public bool Over
        {
            // Only allow hovers with mouse
            get { return !Input.UseTouchPanel && _over && Enabled; }
            private set { _over = value; }
        }

        /// <summary>
        /// Raised once per completed press: the last finger inside the button is released while no
        /// earlier pushing finger is still down elsewhere.
        /// </summary>
        public event Action<Button> Push;

        /// <summary>
        /// Touch IDs that were inside the button last frame; replaced, not cleared, each frame by
        /// the new list.
        /// </summary>
        private List<int> lastPushedTouchLocations = new List<int>();
        /// <summary>
        /// Every touch ID that was down last frame, used to tell new fingers from fingers that slid
        /// in from elsewhere.
        /// </summary>
        private readonly List<int> lastTouchLocations = new List<int>();
        /// <summary>
        /// Pushed can only become true after a frame with no touches while Input is enabled, so a
        /// finger held down across a re-enable cannot press the button.
        /// </summary>
        private bool wasEnabled;

        public Button(TextureSections texture, TextureSections textureDisabled, TextureSections textureOver, TextureSections texturePush, SoundEffect soundEffectOver, SoundEffect soundEffectUnover, SoundEffect soundEffectPush, SoundEffect soundEffectUnpush, SoundEffect soundEffectAction) : base(texture, textureDisabled)
        {
            TextureOver = textureOver;
            TexturePush = texturePush;
            SoundEffectOver = soundEffectOver;
            SoundEffectUnover = soundEffectUnover;
            SoundEffectPush = soundEffectPush;
            SoundEffectUnpush = soundEffectUnpush;
            SoundEffectAction = soundEffectAction;
        }

        /// <summary>
        /// Clearing wasEnabled on disable makes the button wait for all touches to lift before it
        /// accepts a new press.
        /// </summary>
        protected override void OnEnabledChanged(object sender, EventArgs args)
        {
            base.OnEnabledChanged(sender, args);
            if (!Enabled)
                wasEnabled = false;
        }

        public override void Update(GameTime gameTime)
        {
            // Read from the raw field, which ignores the touch-panel check in the Over getter, so
            // hover sounds compare against what the mouse did last frame.
            bool lastOver = _over && Enabled;
            // Hover is reset every frame and set again only by the mouse check below.
            Over = false;
            if (Game.IsActive)
            {
                // Stays empty when the button is hidden or disabled, which then forces Pushed to
                // false without raising Push.
                List<int> newPushedTouchLocations = new List<int>();
                if (Visible && Enabled)
                {
                    foreach (TouchLocation touchLocation in Input.TouchLocations)
                    {
                        if (touchLocation.State == TouchLocationState.Pressed || touchLocation.State == TouchLocationState.Moved)
                        {
                            // If button isn't following a finger, or is held down and is following a finger, and the finger is within sprite
                            if (!lastTouchLocations.Contains(touchLocation.Id) || Pushed)
                            {
                                // A finger counts only if it was not already down last frame or
                                // the button is already held, so a finger that slides onto the
                                // button from outside cannot start a press.
                                if (Contains(Vector2.Transform(touchLocation.Position, Sprite.Layers[Layer].FromViewport)))
                                {
                                    newPushedTouchLocations.Add(touchLocation.Id);
                                }
                            }
                        }
                    }
                    // Mouse hover and the wasEnabled re-arm are only checked when no finger is
                    // down.
                    if (Input.TouchLocations.Count == 0)
                    {
                        if (Input.Enabled)
                            wasEnabled = true;

                        MouseState mouseState = Input.Mouse.GetState();
                        if (Contains(Vector2.Transform(new Vector2(mouseState.X, mouseState.Y), Sprite.Layers[Layer].FromViewport)))
                            Over = true;
                    }
                    // Must run after the loop above, which needs last frame's IDs, and before the
                    // release check, which needs this frame's IDs.
                    lastTouchLocations.Clear();
                    foreach (TouchLocation touchLocation in Input.TouchLocations)
                        lastTouchLocations.Add(touchLocation.Id);
                    // Press sound plays on the frame the first finger lands inside the button.
                    if (newPushedTouchLocations.Count > 0 && !Pushed)
                    {
                        if (SoundEffectPush != null)
                            SoundEffectPush.Play(Volume, 0f, 0f);
                    }
                    // Release branch: no finger is inside now, but one was last frame. If a
                    // previous pushing finger is still on the panel, it slid off, so the press is
                    // cancelled.
                    if (newPushedTouchLocations.Count == 0 && Pushed)
                    {
                        // If any of the old finger touch locations are still pushed, dont push
                        bool pushed = false;
                        foreach (int touchLocation in lastPushedTouchLocations)
                        {
                            if (lastTouchLocations.Contains(touchLocation))
                            {
                                pushed = true;
                                break;
                            }
                        }
                        if (!pushed)
                        {
                            // With no Push handler, a release is treated like a cancel and only
                            // plays the unpush sound.
                            if (Push != null)
                            {
                                Push(this);
                                if (SoundEffectAction != null)
                                    SoundEffectAction.Play(Volume, 0f, 0f);
                            }
                            else
                                pushed = true;
                        }

                        // Set either by a finger that slid off or by a missing handler.
                        if (pushed)
                        {
                            if (SoundEffectUnpush != null)
                                SoundEffectUnpush.Play(Volume, 0f, 0f);
                        }
                    }
                    else
                    {
                        // If using the touch panel, ignoring states (ex: button with 2 fingers attached that were lifted at different times onto the button) because it already checks if a valid touch location is on the button (for hovers using the mouse)
                        if (!Input.UseTouchPanel)
                        {
                            // Hover sounds only play on the frame the mouse enters or leaves the
                            // button.
                            if (Over && !lastOver)
                            {
                                if (SoundEffectOver != null)
                                    SoundEffectOver.Play(Volume, 0f, 0f);
                            }
                            else if (!Over)
                            {
                                if (lastOver && SoundEffectUnover != null && Input.TouchLocations.Count == 0) // If using a mouse, go back to normal state
                                    SoundEffectUnover.Play(Volume, 0f, 0f);
                            }
                        }
                    }

                    // Update last list with the new one
                    lastPushedTouchLocations = newPushedTouchLocations;
                }

                // Update whether the button is held down
                Pushed = newPushedTouchLocations.Count > 0 && wasEnabled;
            }

            base.Update(gameTime);
        }
        /// <summary>
        /// Swaps the texture only for this draw call and restores it afterwards, so Texture always
        /// keeps the normal state.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            TextureSections lastTexture = Texture;
            // Set current texture based on user attributes
            if (Pushed && TexturePush != null)
                Texture = TexturePush;
            else if (!Input.UseTouchPanel && Over && TextureOver != null)
                Texture = TextureOver;
            // Checked last so the disabled look overrides the pushed and hover textures.
            if (!Enabled && TextureDisabled != null)
                Texture = TextureDisabled;
            // Draw sprite normally
            base.Draw(gameTime);
            Texture = lastTexture;
        }
    }
}
