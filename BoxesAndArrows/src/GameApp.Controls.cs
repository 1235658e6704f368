using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

#if MONO
using Microsoft.Xna.Framework.Constructs;
#endif

namespace Game
{
    public partial class GameApp : Game
    {
        #region Fields and Constructor

        private sealed partial class ControlStyleScope
        {
            /// <summary>
            /// Keeps font, text color and particles of a control in line with its button state.
            /// </summary>
            internal sealed partial class ButtonStateScope
            {
                /// <summary>
                /// Applies the font, text color and particles of the current button state.
                /// </summary>
                /// <param name="gameTime">Time of the drawn frame.</param>
                public void UpdateButtonState(GameTime gameTime)
                {
                    if (!_textColor[0].HasValue)
                        _textColor[0] = control.TextColor;
                    Button button = control as Button;
                    int state;
                    if (button != null && button.Pushed)
                        state = 2;
                    else if (button != null && button.Over)
                        state = 1;
                    else
                        state = 0;
                    if (!singleLineText
                        && (thisButtonState[0] == GroupsDescription.LevelState.Locked
                            || thisButtonState[0] == GroupsDescription.LevelState.Unknown && !control.Enabled))
                        state += 3;
                    SpriteFont font = _font[state] ?? _font[0];
                    if (control.Font != font)
                        control.Font = font;
                    Color? textColor = _textColor[state] ?? _textColor[0];
                    if (!textColor.HasValue || control.TextColor != textColor.Value)
                        control.TextColor = textColor.Value;
                    string stateName;
                    if (thisButtonState[0] < GroupsDescription.LevelState.Unknown)
                        stateName = (thisButtonState[0] + 8).ToString() + "_Occupied";
                    else if (thisButtonState[0] == GroupsDescription.LevelState.Locked)
                        stateName = "Locked";
                    else if (thisButtonState[0] == GroupsDescription.LevelState.VisitedJokerSet)
                        stateName = GroupsDescription.LevelState.Visited.ToString() + "_" + GroupsDescription.LevelState.JokerSet.ToString();
                    else if (thisButtonState[0] == GroupsDescription.LevelState.Unknown)
                        stateName = "";
                    else
                        stateName = thisButtonState[0].ToString();
                    for (int i = 0; i < currentParticles.Count; i++)
                    {
                        bool wanted = false;
                        foreach (string particleName in _particle[state])
                        {
                            if (currentParticles[i].Name == particleName.Replace("%", stateName))
                            {
                                wanted = true;
                                break;
                            }
                        }
                        if (!wanted)
                        {
                            currentParticles[i].Dispose();
                            currentParticles.RemoveAt(i);
                            i--;
                        }
                    }
                    foreach (string particleName in _particle[state])
                    {
                        bool exists = false;
                        for (int i = 0; i < currentParticles.Count; i++)
                        {
                            if (currentParticles[i].Name == particleName.Replace("%", stateName))
                            {
                                exists = true;
                                break;
                            }
                        }
                        if (!exists)
                        {
                            Particle particle = new Particle(particleName.Replace("%", stateName), "");
                            particle.Layer = control.Layer;
                            particle.Position = control.Position;
                            particle.Visible = control.Visible;
                            currentParticles.Add(particle);
                        }
                    }
                    Slider slider = control as Slider;
                    if (slider != null)
                    {
                        foreach (Particle particle in currentParticles)
                            particle.Position = new Vector2(control.Position.X + (slider.Value - 0.5f) * control.Width, particle.Position.Y);
                    }
                }

                /// <summary>
                /// Shows or hides the particles together with the control.
                /// </summary>
                public void OnVisibleChanged(object sender, EventArgs e)
                {
                    foreach (Particle particle in currentParticles)
                        particle.Visible = control.Visible;
                }

                /// <summary>
                /// Removes the particles and stops tracking the button state.
                /// </summary>
                public void OnDisposed(object sender, EventArgs e)
                {
                    foreach (Particle particle in currentParticles)
                        particle.Dispose();
                    currentParticles.Clear();
                    Button button = control as Button;
                    if (button != null)
                        menu.game.buttonStates.Remove(button);
                    menu.game.DrawEnds -= HandleButtonStates;
                }
            }
        }

        private sealed partial class LevelButtonScope
        {
            public ControlStyleScope style;
            public StateScope stateScope;
            public LevelScope levelScope;
            public SoundScope soundScope;
            public MenuScope menu;
            public Control control;
            public bool fromTemplate;
            public bool additive;
            public string load;
            public Action<Button> LoadLevel;
            public int bonusLevels;

            /// <summary>
            /// Removes the disposed control from the speed buttons.
            /// </summary>
            public void RemoveSpeedButton(object sender, EventArgs e)
            {
                menu.game.speedButtons.Remove((Button)control);
            }
        }

        #endregion // Fields and Constructor
    }
}
