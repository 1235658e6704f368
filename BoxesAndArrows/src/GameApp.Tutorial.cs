using System;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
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

        /// <summary>
        /// State of a running tutorial. The tutorial is advanced once per drawn frame.
        /// </summary>
        private sealed class TutorialScope
        {
            public ControlStyleScope style;
            public StateScope stateScope;
            public LevelScope levelScope;
            public SoundScope soundScope;
            public MenuScope menu;
            public string tutorialLevel;
            public int tutorialStep;
            public MultilineTextDisplay tutorialText;
            public SpriteFont _font;
            public Color _textColor;
            public Vector2 _textScale;
            public Particle tutorialParticle0;
            public Particle tutorialParticle1;
            public Action<GameTime> Tutorial;
            public string[] tutorialSettings;
            public Converter<Results, bool> keepGroupedLevelWon;

            #endregion // Fields and Constructor

            #region Methods

            /// <summary>
            /// Advances the tutorial of the current level.
            /// </summary>
            /// <param name="gameTime">Time of the drawn frame.</param>
            public void RunTutorial(GameTime gameTime)
            {
                GameApp game = menu.game;
                if (game.level != tutorialLevel && !string.IsNullOrEmpty(tutorialLevel))
                {
                    game.DrawEnds -= Tutorial;
                    game.tutorial = new Vector2(float.NaN, float.NaN);
                    if (tutorialParticle0 != null)
                    {
                        tutorialParticle0.Dispose();
                        tutorialParticle0 = null;
                    }
                    if (tutorialParticle1 != null)
                    {
                        tutorialParticle1.Dispose();
                        tutorialParticle1 = null;
                    }
                    game.GroupedLevelWon = keepGroupedLevelWon;
                    return;
                }
                tutorialLevel = game.level;
                if (tutorialStep == 0 && tutorialText == null)
                {
                    keepGroupedLevelWon = game.GroupedLevelWon;
                    game.GroupedLevelWon = TutorialLevelWon;
                    game.tutorial = new Vector2(0f, float.NaN);
                    tutorialText = new MultilineTextDisplay(tutorialSettings[1]);
                    tutorialText.Font = _font;
                    tutorialText.TextColor = _textColor;
                    tutorialText.TextScale = _textScale;
                    tutorialText.SetText(LevelText(7), new Vector2(Setting(8), Setting(9)), new Vector2(Setting(10), Setting(11)));
                    tutorialText.Visible = false;
                    Hide(game.menu);
                    Hide(game.restart);
                    Hide(game.solve);
                    Hide(game.viewReplay);
                    foreach (DrawableGameComponent button in game.speedButtons)
                        button.Visible = false;
                    Hide(game.speed);
                    Hide(game.start);
                    Hide(game.replayBack);
                    Hide(game.replayBackFull);
                    Hide(game.replayForward);
                    Hide(game.replayForwardFull);
                }
                if (!Input.Enabled)
                    return;
                if (tutorialStep == 0)
                {
                    style.textDisplayDecorativeTileTemplate.Visible = true;
                    tutorialText.Visible = true;
                    tutorialStep++;
                }
                if (tutorialStep == 1 && !style.textDisplayDecorativeTileTemplate.Visible)
                {
                    tutorialText.SetText(LevelText(12), new Vector2(Setting(13), Setting(14)), new Vector2(Setting(15), Setting(16)));
                    game.tutorial = new Vector2(Setting(2), Setting(3));
                    foreach (Tile tile in Tile.Tiles)
                    {
                        if (game.IsDraggable(tile.GetType()) && !game.IsOnMap(tile.Position, tile.Layer))
                        {
                            tutorialParticle0 = CreateDecoration(4);
                            tutorialParticle0.Layer = tile.Layer;
                            tutorialParticle0.Position = tile.Position;
                            break;
                        }
                    }
                    if (tutorialSettings[12] == tutorialSettings[17])
                    {
                        tutorialParticle1 = CreateDecoration(5);
                        tutorialParticle1.Position = game.tutorial;
                    }
                    tutorialStep++;
                }
                if (tutorialStep == 2 && game.draggedOrder != null && game.draggedOrder.Visible)
                {
                    tutorialText.SetText(LevelText(17), new Vector2(Setting(18), Setting(19)), new Vector2(Setting(20), Setting(21)));
                    if (tutorialParticle0 != null)
                        tutorialParticle0.Dispose();
                    tutorialParticle0 = null;
                    if (tutorialParticle1 == null)
                        tutorialParticle1 = CreateDecoration(5);
                    tutorialParticle1.Position = game.tutorial;
                    tutorialStep++;
                }
                if (tutorialStep == 3 && (game.draggedOrder == null || !game.draggedOrder.Visible)
                    && (!Input.UseTouchPanel || game.valid != null && game.valid.Position == tutorialParticle1.Position))
                {
                    tutorialText.SetText(LevelText(22), new Vector2(Setting(23), Setting(24)), new Vector2(Setting(25), Setting(26)));
                    game.tutorial = new Vector2(0f, float.NaN);
                    if (game.start != null)
                    {
                        game.start.Visible = true;
                        tutorialParticle1.Dispose();
                        tutorialParticle1 = CreateDecoration(6);
                        tutorialParticle1.Layer = game.start.Layer;
                        tutorialParticle1.Position = game.start.Position;
                    }
                    tutorialStep++;
                }
                if (tutorialStep == 4 && game.Simulating)
                {
                    tutorialParticle1.Dispose();
                    tutorialText.Visible = false;
                    tutorialStep++;
                }
                if (tutorialStep >= 6 && !style.textDisplayDecorativeTileTemplate.Visible)
                {
                    int last = 36 + (tutorialStep - 6) * 5;
                    if (last < tutorialSettings.Length)
                    {
                        tutorialText.SetText(LevelText(last - 4), new Vector2(Setting(last - 3), Setting(last - 2)), new Vector2(Setting(last - 1), Setting(last)));
                        style.textDisplayDecorativeTileTemplate.Visible = true;
                    }
                    else if (keepGroupedLevelWon != null)
                        keepGroupedLevelWon.Invoke(Results.Won);
                    else
                        game.MainMenu(null);
                    tutorialStep++;
                }
                if (style.textDisplayDecorativeTileTemplate.Visible)
                {
                    bool pressed = false;
                    for (int button = 0; button < 3; button++)
                    {
                        MouseState mouse = Input.Mouse.GetState();
                        MouseState lastMouse = game.lastMouseState;
                        ButtonState current = button == 0 ? mouse.LeftButton : button == 1 ? mouse.MiddleButton : mouse.RightButton;
                        ButtonState previous = button == 0 ? lastMouse.LeftButton : button == 1 ? lastMouse.MiddleButton : lastMouse.RightButton;
                        if (current == ButtonState.Pressed && previous == ButtonState.Released)
                        {
                            pressed = true;
                            break;
                        }
                    }
                    if (!pressed)
                    {
                        foreach (Keys key in Input.Keyboard.GetState().GetPressedKeys())
                        {
                            if (!game.lastKeyState.IsKeyDown(key))
                            {
                                pressed = true;
                                break;
                            }
                        }
                    }
                    if (pressed)
                        style.textDisplayDecorativeTileTemplate.Visible = false;
                }
            }

            /// <summary>
            /// Shows the closing text of the tutorial when the level is won; otherwise hands the result to the former handler.
            /// </summary>
            /// <param name="result">Result of the level.</param>
            /// <returns>Whether the level counts as won.</returns>
            public bool TutorialLevelWon(Results result)
            {
                if (result == Results.Won)
                {
                    menu.game.GroupedLevelWon = r => false;
                    tutorialText.SetText(LevelText(27), new Vector2(Setting(28), Setting(29)), new Vector2(Setting(30), Setting(31)));
                    tutorialText.Visible = true;
                    style.textDisplayDecorativeTileTemplate.Visible = true;
                    tutorialStep++;
                }
                else
                {
                    menu.game.GroupedLevelWon = keepGroupedLevelWon;
                    return menu.game.GroupedLevelWon != null && menu.game.GroupedLevelWon.Invoke(result);
                }
                return false;
            }

            /// <summary>
            /// Gets the path of a tutorial text beside the current level.
            /// </summary>
            private string LevelText(int index)
            {
                return string.Concat(PathGetDirectoryName(menu.game.level), '\\', tutorialSettings[index]);
            }

            /// <summary>
            /// Reads a number of the tutorial settings.
            /// </summary>
            private float Setting(int index)
            {
                return float.Parse(tutorialSettings[index], CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Creates a marker from the tutorial settings without preloading.
            /// </summary>
            private Particle CreateDecoration(int index)
            {
                string preloading = menu.game.Preloading;
                menu.game.Preloading = "";
                Particle decoration = new DecorativeTile(tutorialSettings[index]);
                menu.game.Preloading = preloading;
                return decoration;
            }

            private static void Hide(DrawableGameComponent component)
            {
                if (component != null)
                    component.Visible = false;
            }

            #endregion // Methods
        }
    }
}
