/*
 * Holds the helper types that GameApp uses for content preloading, short-lived per-frame effects
 * and menu, sound and control styling. Preload conditions form a tree. Once a listed tile type is
 * present, a condition loads its textures, sounds and particle data, then hands on to its
 * children. The effect and cover helpers run from the game's DrawEnds event and remove their own
 * handler when they finish. SoundScope swaps the playing music and ambient sounds for a new list.
 * ControlStyleScope parses per-state style directives into six slots and attaches a per-frame
 * handler that switches a control's font, color and particles by its state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using System.IO.Compression;

using Microsoft.Xna.Framework.Media;

namespace Game
{
  /// <summary>
  /// This is the main type for your game.
  /// </summary>
  public partial class GameApp : Game
  {
    #region Classes

    private partial class Preload
    {
      /// <summary>
      /// A node in a preload tree. It stays pending until one of its Types is found among the
      /// tiles; its own loads run only once, and it counts as done only when all its children are
      /// done.
      /// </summary>
      private class Condition
      {
        /// <summary>
        /// Passes a name and content folder to the base constructor and adds nothing else.
        /// </summary>
        private class SortedSpriteBatchWrapper : SortedSpriteBatch
        {
          public SortedSpriteBatchWrapper(string name, string contentFolder)
            : base(name, contentFolder)
          {
          }
        }

        /// <summary>
        /// True when no Process call is active. The outermost call sees true, clears it so nested
        /// calls leave the shared sprites alone, and restores it after disposing them.
        /// </summary>
        private static bool dispose = true;
        /// <summary>
        /// Shared across the whole recursive Process call. It is created on the first preload that
        /// needs an animation and disposed when the outermost call ends.
        /// </summary>
        private static SortedSpriteBatchWrapper animationSprite = null;
        private static SortedSpriteBatchWrapper animationSpriteNoContentFolder = null;

        /// <summary>
        /// An empty list means the condition passes unconditionally; otherwise any one listed type
        /// present in the tiles is enough.
        /// </summary>
        public readonly ReadOnlyCollection<Type> Types;
        public readonly List<Condition> Children = new List<Condition>();
        /// <summary>
        /// Set to null once its names have been loaded, so a condition that has passed never
        /// reloads them on later calls.
        /// </summary>
        public NameCombinations PreloadTextures;

        public Condition(Type[] types, NameCombinations preloadTextures)
          : this(types, preloadTextures, null)
        {
        }

        /// <summary>
        /// A null types or children array is treated as empty.
        /// </summary>
        public Condition(Type[] types, NameCombinations preloadTextures, Condition[] children)
        {
          Types = Array.AsReadOnly(types ?? new Type[] { });
          foreach (var child in children ?? new Condition[] { })
            Children.Add(child);

          PreloadTextures = preloadTextures;
        }

        /// <summary>
        /// Returns true is this condition has fulfilled itself and all children.
        /// </summary>
        public bool Process(string contentFolder, Dictionary<Type, object> tiles)
        {
          bool returnValue = false;
          bool originalDispose = Condition.dispose;
          Condition.dispose = false;
          // With no types listed, pass starts true; otherwise the loop sets it as soon as any
          // listed type is a key in tiles.
          bool pass = Types.Count == 0;
          foreach (Type type in Types)
          {
            if (tiles.ContainsKey(type))
            {
              pass = true;
              break;
            }
          }
          if (pass)
          {
            if (PreloadTextures != null)
            {
              if (PreloadTextures.Strings != null)
              {
                foreach (string preloadTexture in PreloadTextures.Strings)
                {
                  if (!string.IsNullOrEmpty(preloadTexture))
                  {
                    // A leading "@" means the rest of the name is used as a full path; otherwise
                    // the name is joined to contentFolder. For example, folder "Set/" and name
                    // "Rock" try "Set/Rock". If that fails, and the folder is not already the
                    // default tile set, the same name is retried under Settings.DefaultTileSet.
                    // "@" names get no fallback.
                    if (!Instance.PreContentLoad<TextureSections>(preloadTexture.StartsWith("@") ? preloadTexture.Substring(1)
                      : contentFolder + preloadTexture) && !preloadTexture.StartsWith("@")
                      && contentFolder != ((GameApp)Instance).Settings.DefaultTileSet)
                      Instance.PreContentLoad<TextureSections>(((GameApp)Instance).Settings.DefaultTileSet + preloadTexture);
                    // The same name is tried as a sound effect and then with "_Looped" appended,
                    // each with the same default tile set fallback. The loaded objects are not
                    // kept here.
                    if (Instance.ContentLoad<Microsoft.Xna.Framework.Audio.SoundEffect>(preloadTexture.StartsWith("@") ? preloadTexture.Substring(1)
                      : contentFolder + preloadTexture) == null && !preloadTexture.StartsWith("@")
                      && contentFolder != ((GameApp)Instance).Settings.DefaultTileSet)
                      Instance.ContentLoad<Microsoft.Xna.Framework.Audio.SoundEffect>(((GameApp)Instance).Settings.DefaultTileSet + preloadTexture);
                    if (Instance.ContentLoad<Microsoft.Xna.Framework.Audio.SoundEffect>((preloadTexture.StartsWith("@")
                      ? preloadTexture.Substring(1) : contentFolder + preloadTexture) + "_Looped") == null
                      && !preloadTexture.StartsWith("@")
                      && contentFolder != ((GameApp)Instance).Settings.DefaultTileSet)
                      Instance.ContentLoad<Microsoft.Xna.Framework.Audio.SoundEffect>(((GameApp)Instance).Settings.DefaultTileSet + preloadTexture + "_Looped");
                    // Particle data sits beside the asset with a ".ptc" extension. It is loaded
                    // with no fallback to the default tile set.
                    Instance.ContentLoad<byte[]>((preloadTexture.StartsWith("@") ? preloadTexture.Substring(1)
                      : contentFolder + preloadTexture) + ".ptc"); // animations aren't SFX files, so they need to be loaded in the standard COntentLoad function.
                    // Both sprites are made together, one bound to the first caller's content
                    // folder and one with no folder for "@" paths.
                    if (animationSprite == null)
                    {
                      animationSprite = new SortedSpriteBatchWrapper("", contentFolder);
                      animationSpriteNoContentFolder = new SortedSpriteBatchWrapper("", "");
                    }
                    if (preloadTexture.StartsWith("@"))
                      animationSpriteNoContentFolder.SetAnimation(preloadTexture.Substring(1), 1, 0, 1, false);
                    else
                      animationSprite.SetAnimation(preloadTexture, 1, 0, 1, false);
                  }
                }
              }
              // The loop skips null and empty names, so an empty combination costs nothing.
              PreloadTextures = null;
            }
            // Children that report done are removed, and i is stepped back so the item that slides
            // into the freed index is not skipped. Children of a condition that has not passed are
            // never visited.
            for (int i = 0; i < Children.Count; i++)
            {
              if (Children[i].Process(contentFolder, tiles))
              {
                Children.RemoveAt(i);
                i--;
              }
            }
            // True only when this node passed and no child remains pending, so a parent removes it
            // on its own next pass.
            if (Children.Count == 0)
              returnValue = true;
          }
          // Only the outermost Process call reaches this with true, so the shared sprites outlive
          // every nested call and are disposed once at the end.
          if (originalDispose)
          {
            if (animationSprite != null)
            {
              animationSprite.Dispose();
              animationSprite = null;
              animationSpriteNoContentFolder.Dispose();
              animationSpriteNoContentFolder = null;
            }
            Condition.dispose = true;
          }
          return returnValue;
        }
      }

      /// <summary>
      /// Static, so every GameApp instance shares the same map.
      /// </summary>
      private static readonly Dictionary<string, Condition> preload = new Dictionary<string, Condition>();

      /// <summary>
      /// Builds the cartesian product of several string collections by concatenation, left to
      /// right. For example, {"a","b"} and {"1","2"} give "a1", "a2", "b1", "b2".
      /// </summary>
      private class NameCombinations
      {
        public ReadOnlyCollection<string> Strings;

        public NameCombinations(params ICollection<string>[] strings)
        {
          if (strings != null)
          {
            var list = new List<string>();
            // Seeding the list with one empty string lets the first collection pass through
            // unchanged. Any empty collection wipes the whole product.
            list.Add("");
            foreach (ICollection<string> array in strings)
            {
              var tempList = new List<string>();
              foreach (string r1 in list)
                foreach (string r2 in array)
                  tempList.Add(r1 + r2);
              list = tempList;
            }
            // Strings stays null when the product is empty or is only the single empty seed, for
            // example when no collections are passed. A non-empty Strings always holds something
            // to load.
            if (list.Count > 1 || list.Count > 0 && !string.IsNullOrEmpty(list[0]))
              Strings = list.AsReadOnly();
          }
        }
      }
    }

    #endregion

    #region Graphics buttons

    /// <summary>
    /// Wraps one character so the reference can be shared and replaced through the holder.
    /// </summary>
    private sealed class SourceCapture
    {
      public Character source;
    }

    private sealed class TargetCapture
    {
      public Character target;
    }

    /// <summary>
    /// Manages character change show.
    /// </summary>
    private sealed class CharacterChangeShow
    {
      public GameApp.TargetCapture targetCapture;
      public GameApp.SourceCapture sourceCapture;
      public Particle characterChangeSource;
      public Particle characterChangeTrail;
      /// <summary>
      /// Zero or below means latency is still being waited out; above zero, the duration left for
      /// the trail; NaN, a zero-length duration.
      /// </summary>
      public double remainingTime;
      public Action<GameTime> ShowEnableChanged;
      public GameApp game;

      /// <summary>
      /// Runs once per DrawEnds call. Latency counts up to zero, then the duration counts down; the
      /// source particle is disposed as the duration phase starts, and the target is shown when the
      /// countdown runs out.
      /// </summary>
      public void Update(GameTime gameTime)
      {
        // Wait for the duration before the target appears.
        if (!double.IsNaN(this.remainingTime) && this.remainingTime <= 0)
        {
          // Consume latency.
          this.remainingTime += gameTime.ElapsedGameTime.TotalSeconds;
          // For example, a start of -0.25 with 0.1 s frames gives -0.15, then -0.05, then 0.05.
          // That last value passes this test and the timer is reset to the duration.
          if (this.remainingTime > 0)
          {
            // Instantiate duration.
            this.remainingTime = Math.Abs(this.game.Settings.CharacterChangeLatencyAndDuration.Y);
            // NaN marks a zero duration. The next call goes to the else branch, turns NaN into 0
            // and, after subtracting elapsed time, goes straight to showing the target.
            if (this.remainingTime == 0)
              this.remainingTime = double.NaN;
          }
        }
        else
        {
          // Disintegrate the source.
          if (this.characterChangeSource != null)
          {
            this.characterChangeSource.Dispose();
            this.characterChangeSource = null;
          }
          // Wait for the duration after the target appears.
          if (double.IsNaN(this.remainingTime))
            this.remainingTime = 0;
          this.remainingTime -= gameTime.ElapsedGameTime.TotalSeconds;
          // Each frame the trail moves by elapsed/remaining of the gap to the target. With 0.5 s
          // left and a 0.1 s frame it covers 20%, so it arrives as the time runs out; the trail
          // starts at the source's position.
          if (this.remainingTime > 0)
          {
            // Update or instantiate trail.
            if (this.characterChangeTrail == null)
            {
              this.characterChangeTrail = new Particle("CharacterChangeTrail", "");
              this.characterChangeTrail.Position = this.sourceCapture.source.Position;
            }
            else
              this.characterChangeTrail.Position += (this.targetCapture.target.Position - this.characterChangeTrail.Position)
                * (float)(gameTime.ElapsedGameTime.TotalSeconds / this.remainingTime);
          }
          else
          {
            // Instantiate the targets.
            if (this.characterChangeTrail != null)
            {
              this.characterChangeTrail.Dispose();
              this.characterChangeTrail = null;
            }
            // This runs only once because the handler is removed right after. Removal works only
            // if ShowEnableChanged holds the same delegate instance that was added to DrawEnds.
            this.game.ShowPicked("CharacterChangeTarget", this.targetCapture.target);
            this.game.DrawEnds -= this.ShowEnableChanged;
          }
        }
      }
    }

    /// <summary>
    /// Removes the black cover once a game mode has been set.
    /// </summary>
    private sealed class BlackCover
    {
      public Sprite black;
      /// <summary>
      /// Must be the exact delegate added to DrawEnds so the "-=" below can remove it.
      /// </summary>
      public Action<GameTime> Unhide;
      public GameApp game;

      public void Update(GameTime gameTime)
      {
        // Checked every frame. The cover stays until GameMode leaves Unknown, then the sprite is
        // disposed and the handler detaches.
        if (GameApp.GameModes.Unknown != this.game.GameMode)
        {
          this.black.Dispose();
          this.game.DrawEnds -= this.Unhide;
        }
      }
    }

    private sealed class MenuScope
    {
      public Action<Button> keepEscapePressed;
      public List<Sprite> disabled;
      public int previousControlsCount;
      public GameApp game;
      public int startButtonSearch;
      public string label;
    }

    private sealed class SoundScope
    {
      public GameApp.MenuScope menu;
      public List<string> restoreSounds;
      public Action<List<string>> HandleSounds;
      public List<string> showMessages;
      public GameApp.GroupsDescription.MoveDescription MoveDescription;
      public bool messagesPresent;

      /// <summary>
      /// Treats currentSounds[0] as the music slot and every later entry as ambient. Sounds absent
      /// from nextSounds are handed to game.silence, and missing ones are loaded. Sounds present in
      /// both lists keep playing untouched. currentSounds must already hold at least its first
      /// entry.
      /// </summary>
      public void ChangeSounds(List<string> nextSounds)
      {
        for (int i = 0; i < this.menu.game.currentSounds.Count; i++)
        {
          bool match = false;
          for (int j = 0; j < nextSounds.Count; j++)
          {
            // "j == 0 == (i == 0)" parses as (j == 0) == (i == 0). A key matches only
            // music-to-music or ambient-to-ambient, never across the two slots.
            if (this.menu.game.currentSounds[i].Key == nextSounds[j] && j == 0 == (i == 0))
            {
              match = true;
              break;
            }
          }
          if (!match)
          {
            if (null != this.menu.game.currentSounds[i].Value)
              this.menu.game.silence.Add(this.menu.game.currentSounds[i].Value);
            // The music slot is emptied rather than removed, so index 0 stays reserved for music.
            // With LoadAdditiveTo set, the old music key is recorded and restoreSounds must
            // already have a first entry.
            if (i == 0)
            {
              if (!string.IsNullOrEmpty(this.menu.game.LoadAdditiveTo))
                this.restoreSounds[0] = this.menu.game.currentSounds[0].Key;
              this.menu.game.currentSounds[0] = new KeyValuePair<string, SoundEffectInstance>(null, null);
            }
            else
            {
              // Removing shifts later entries down, so i is stepped back to avoid skipping one.
              this.menu.game.currentSounds.RemoveAt(i);
              i--;
            }
          }
        }
        for (int j = 0; j < nextSounds.Count; j++)
        {
          bool match = false;
          for (int i = 0; i < this.menu.game.currentSounds.Count; i++)
          {
            if (this.menu.game.currentSounds[i].Key == nextSounds[j] && j == 0 == (i == 0))
            {
              match = true;
              break;
            }
          }
          if (!match)
          {
            SoundEffect soundEffect = null;
            if (nextSounds[j] != "<None>" && !string.IsNullOrEmpty(nextSounds[j]))
            {
              // A whitespace-separated entry lists alternatives, and one is picked at random; for
              // example "RainA RainB" plays either. The whole entry string is stored as the key,
              // so an unchanged entry matches next time and is not picked again.
              string[] soundOptions = nextSounds[j].Split();
              string id = soundOptions[GameApp.Random.Next(0, soundOptions.Length)];
              // The bare name is tried first and then the "_Looped" variant.
              soundEffect = this.menu.game.ContentLoad<Microsoft.Xna.Framework.Audio.SoundEffect>(id) ?? this.menu.game.ContentLoad<Microsoft.Xna.Framework.Audio.SoundEffect>(id + "_Looped");
              if (null != soundEffect)
              {
                var soundPair = new KeyValuePair<string, SoundEffectInstance>(nextSounds[j], soundEffect.CreateInstance());
                soundPair.Value.IsLooped = true;
                soundPair.Value.Volume = j == 0 ? this.menu.game.MusicVolume : this.menu.game.AmbientVolume;
                // Playing then pausing leaves the new instance looped and paused at the start,
                // with its music or ambient volume already set.
                soundPair.Value.Play();
                soundPair.Value.Pause();
                if (j == 0)
                  this.menu.game.currentSounds[0] = soundPair;
                else
                  this.menu.game.currentSounds.Add(soundPair);
                // With LoadAdditiveTo set, each newly started ambient key is recorded in
                // restoreSounds.
                if (!string.IsNullOrEmpty(this.menu.game.LoadAdditiveTo) && j > 0)
                  restoreSounds.Add(nextSounds[j]);
              }
            }
            // A missing or "<None>" music entry still clears slot 0, so stale music never lingers
            // there.
            if (null == soundEffect && j == 0)
              this.menu.game.currentSounds[0] = new KeyValuePair<string, SoundEffectInstance>(null, null);
          }
        }
      }
    }

    /// <summary>
    /// A plain holder of level fields with no behavior of its own here.
    /// </summary>
    private sealed class LevelScope
    {
      public List<string> nextSounds;
      public List<GameApp.GroupsDescription.Group> groups;
      public Dictionary<int, List<DecorativeTile>> textDisplayRanks;
      public int currentTextDisplayRank;
      public int finalTextDisplayRank;
      public DecorativeTile textDisplayLoad;
      public DecorativeTile textDisplayDecorativeTile;
      public DecorativeTile textLoop;
      public bool loadSuccessful;
      public bool detachAll;
    }

    /// <summary>
    /// A plain holder of two delegates with no behavior of its own here.
    /// </summary>
    private sealed class StateScope
    {
      public Func<string, int, bool> CheckAutoloadOnce;
      public Func<ulong, int, GameApp.GroupsDescription.LevelState, ulong> ChangeState;
    }

    private sealed partial class ControlStyleScope
    {
      public GameApp.StateScope stateScope;
      public GameApp.LevelScope levelScope;
      public GameApp.SoundScope soundScope;
      public GameApp.MenuScope menu;
      public Button exitButton;
      public string line;
      /// <summary>
      /// font, textColor, textScale, particle and sound are indexed by the six state slots that
      /// ParseControlState fills: 0 default, 1 over, 2 push, and 3 to 5 their disabled forms.
      /// </summary>
      public SpriteFont[] font;
      public Color?[] textColor;
      public Vector2?[] textScale;
      public string[][] particle;
      public string[] sound;
      public bool gSingleLineText;
      public Converter<Control, string[][]> ApplyHandleButtonStates;
      public DecorativeTile textDisplayDecorativeTileTemplate;
      public Converter<int, float> GetSpeedButtonSpeed;
      public Dictionary<string, KeyValuePair<List<int>, List<DecorativeTile>>> addedDecorativeTilesFiles;
      public bool passNoFade;
      public List<KeyValuePair<float, int>> slots;
      public KeyValuePair<ReadOnlyCollection<string>, Control> languages;

      /// <summary>
      /// Snapshots the current style arrays into per-control copies and registers a DrawEnds
      /// handler that restyles the control each frame from its pointer and level state. It returns
      /// the particle copy the handler reads, so later changes to the shared arrays do not reach
      /// this control, while edits to the returned array do.
      /// </summary>
      public string[][] ApplyButtonStates(Control control)
      {
        control.DrawOrder = 2097152;
        SpriteFont[] _font = new SpriteFont[font.Length];
        Color?[] _textColor = new Color?[textColor.Length];
        Vector2?[] _textScale = new Vector2?[textScale.Length];
        // Always six slots, one per state. Slots beyond particle.Length stay null.
        string[][] _particle = new string[6][];
        font.CopyTo(_font, 0);
        textColor.CopyTo(_textColor, 0);
        // Cleared so the first handler run fills slot 0 with the control's own text color, which
        // then serves as the fallback for unset states.
        _textColor[0] = null;
        textScale.CopyTo(_textScale, 0);
        for (int i = 0; i < particle.Length; i++)
          particle[i].CopyTo(_particle[i] = new string[particle[i].Length], 0);
        var currentParticles = new List<Particle>();
        // A one-element array, so the entry stored in game.buttonStates and the closure below
        // share one cell. Writing a new state through buttonStates changes what the handler shows.
        var thisButtonState = new GroupsDescription.LevelState[] { GroupsDescription.LevelState.Unknown };
        if (control is Button)
          menu.game.buttonStates[control as Button] = thisButtonState;
        bool singleLineText = gSingleLineText;
        Action<GameTime> HandleButtonStates = delegate(GameTime gameTime)
        {
          if (_textColor[0] == null)
            _textColor[0] = control.TextColor;
          // Pushed outranks over. Non-buttons always use slot 0.
          int index = control is Button && (control as Button).Pushed ? 2 : control is Button && (control as Button).Over ? 1 : 0;
          // The disabled slots apply to locked levels, or to a disabled control whose state is
          // Unknown, except in single-line mode.
          if (!singleLineText)
            if (thisButtonState[0] == GroupsDescription.LevelState.Locked || thisButtonState[0] == GroupsDescription.LevelState.Unknown && !control.Enabled)
              index += 3;
          // A null slot falls back to slot 0. Setting only on change leaves the control untouched
          // when nothing differs.
          if (control.Font != (_font[index] ?? _font[0]))
            control.Font = _font[index] ?? _font[0];
          if (control.TextColor != (_textColor[index] ?? _textColor[0]))
          {
            control.TextColor = (_textColor[index] ?? _textColor[0]).Value;
          }
          string text = null;
          // The state becomes a name that replaces "%" in particle names. States below Unknown are
          // shifted by 8 and suffixed "_Occupied"; Locked gives "Locked", VisitedJokerSet gives
          // "Visited_JokerSet", Unknown gives an empty string, and any other state gives its own
          // name.
          if (thisButtonState[0] < GroupsDescription.LevelState.Unknown)
            text = (thisButtonState[0] + 8).ToString() + "_Occupied";
          else if (thisButtonState[0] == GroupsDescription.LevelState.Locked)
            text = "Locked";
          else if (thisButtonState[0] == GroupsDescription.LevelState.VisitedJokerSet)
            text = GroupsDescription.LevelState.Visited.ToString() + "_" + GroupsDescription.LevelState.JokerSet.ToString();
          else if (thisButtonState[0] == GroupsDescription.LevelState.Unknown)
            text = "";
          else
            text = thisButtonState[0].ToString();
          // Particles whose resolved name is no longer wanted for this slot are disposed. Index i
          // is stepped back after each removal.
          for (int i = 0; i < currentParticles.Count; i++)
          {
            bool present = false;
            foreach (string particle in _particle[index])
            {
              if (currentParticles[i].Name == particle.Replace("%", text))
              {
                present = true;
                break;
              }
            }
            if (!present)
            {
              currentParticles[i].Dispose();
              currentParticles.RemoveAt(i);
              i--;
            }
          }
          // Wanted names with no live particle are created at the control's layer, position and
          // visibility, so on any frame at most the missing ones are built.
          foreach (string particle in _particle[index])
          {
            bool present = false;
            for (int i = 0; i < currentParticles.Count; i++)
            {
              if (currentParticles[i].Name == particle.Replace("%", text))
              {
                present = true;
                break;
              }
            }
            if (!present)
            {
              var newParticle = new Particle(particle.Replace("%", text), "");
              newParticle.Layer = control.Layer;
              newParticle.Position = control.Position;
              newParticle.Visible = control.Visible;
              currentParticles.Add(newParticle);
            }
          }
          // Slider particles follow the thumb horizontally: X = control X + (Value - 0.5) * Width.
          // For example, Value 0.75, Width 200 and X 100 give 150.
          if (control is Slider)
            foreach (var particle in currentParticles)
              particle.Position = new Vector2(control.Position.X + ((control as Slider).Value - 0.5f) * control.Width, particle.Position.Y);
        };
        menu.game.DrawEnds += HandleButtonStates;
        control.VisibleChanged += delegate(object sender, EventArgs e)
        {
          foreach (Particle particle in currentParticles)
            particle.Visible = control.Visible;
        };
        // Disposing the control frees its particles, drops its buttonStates entry and detaches the
        // handler, so nothing keeps drawing for a dead control.
        control.Disposed += delegate(object sender, EventArgs e)
        {
          foreach (Particle particle in currentParticles)
            particle.Dispose();
          currentParticles.Clear();
          if (control is Button)
            menu.game.buttonStates.Remove(control as Button);
          menu.game.DrawEnds -= HandleButtonStates;
        };
        return _particle;
      }

      /// <summary>
      /// Returns true when word[0] names one of the six state slots. The rest of the words then
      /// update that slot's font, particles, sound, text color or scale, and parse errors are
      /// swallowed. Returns false for any other first word, leaving everything unchanged.
      /// </summary>
      public bool ParseControlState(string[] word)
      {
        int index = word[0] == "DefaultControl" ? 0
          : word[0] == "OverControl" ? 1
          : word[0] == "PushControl" ? 2
          : word[0] == "DisabledDefaultControl" ? 3
          : word[0] == "DisabledOverControl" ? 4
          : word[0] == "DisabledPushControl" ? 5
          : -1;
        if (index != -1)
        {
          try
          {
            List<string> currentParticle = null;
            bool particles = false;
            // Each option keyword consumes its own arguments by advancing i. Words that follow
            // "Particle" are collected until the next keyword.
            for (int i = 1; i < word.Length; i++)
            {
              // Marks whether this word belonged to a particle list. Any word that does not ends
              // particle collection.
              bool currentCorrect = false;
              if (word[i] == "Font")
              {
                try
                {
                  // A missing name or failed load leaves the slot's font as it was and does not
                  // skip a word.
                  font[index] = menu.game.ContentLoad<SpriteFont>(word[i + 1]);
                  i++;
                }
                catch (Exception) { }
              }
              else if (word[i] == "Particle")
              {
                if (currentParticle == null)
                  currentParticle = new List<string>();
                currentCorrect = particles = true;
              }
              else if (word[i] == "Sound")
              {
                try
                {
                  // "Sound" with nothing after it clears the slot's sound.
                  sound[index] = word[i + 1];
                  i++;
                }
                catch (Exception)
                {
                  sound[index] = null;
                }
              }
              else if (word[i] == "TextColor")
              {
                try
                {
                  // RGB is committed first, then alpha is tried. "TextColor 255 0 0" keeps RGB
                  // with i on the last number. "TextColor 255 0 0 128" overwrites it with alpha
                  // and moves i to the fourth value.
                  textColor[index] = new Color(int.Parse(word[i + 1]), int.Parse(word[i + 2]), int.Parse(word[i + 3]));
                  i += 3;
                  textColor[index] = new Color(int.Parse(word[i - 2]), int.Parse(word[i - 1]), int.Parse(word[i]), int.Parse(word[i + 1]));
                  i++;
                }
                catch (Exception) { }
              }
              else if (word[i] == "TextScale")
              {
                try
                {
                  // One number gives a uniform scale; a second, if present, replaces Y. "TextScale
                  // 1.5" gives (1.5, 1.5) and "TextScale 1.5 2" gives (1.5, 2). The invariant
                  // culture keeps "." as the decimal point in any locale.
                  textScale[index] = new Vector2(float.Parse(word[i + 1], CultureInfo.InvariantCulture),
                    float.Parse(word[i + 1], CultureInfo.InvariantCulture));
                  i++;
                  textScale[index] = new Vector2(textScale[index].Value.X, float.Parse(word[i + 1], CultureInfo.InvariantCulture));
                  i++;
                }
                catch (Exception) { }
              }
              else if (particles)
              {
                currentCorrect = true;
                currentParticle.Add(word[i]);
              }
              if (particles && !currentCorrect)
                particles = false;
            }
            // Only a directive that used "Particle" touches the slot. "Particle" followed by no
            // names sets an empty list, which clears that state's particles.
            if (currentParticle != null)
            {
              if (currentParticle.Count > 0)
                currentParticle.CopyTo(particle[index] = new string[currentParticle.Count]);
              else
                particle[index] = new string[] { };
            }
          }
          catch (Exception) { }
          // Still true after a swallowed parse error, since the keyword itself was recognized.
          return true;
        }
        return false;
      }

      /// <summary>
      /// Clicking a button that is already active does nothing. Otherwise the clicked button
      /// becomes the only one with an "_Active" texture, and the simulation speed comes from its
      /// index.
      /// </summary>
      public void SelectSpeedButton(Button which)
      {
        if (!which.Texture.Name.EndsWith("_Active"))
        {
          for (int i = 0; i < menu.game.speedButtons.Count; i++)
          {
            if (menu.game.speedButtons[i] == which)
            {
              menu.game.SimulationStepsPerSecond = GetSpeedButtonSpeed(i);
              menu.game.speedButtons[i].Texture = menu.game.ContentLoad<TextureSections>(menu.game.speedButtons[i].Texture.Name + "_Active");
            }
            else
              menu.game.speedButtons[i].Texture = menu.game.ContentLoad<TextureSections>(menu.game.speedButtons[i].Texture.Name.Replace("_Active", ""));
            // Over, push and disabled textures are rebuilt from the new base name, for example
            // "Fast_Active" gives "Fast_Active_Over". Each button's extra states follow its active
            // state.
            menu.game.speedButtons[i].TextureOver = menu.game.ContentLoad<TextureSections>(menu.game.speedButtons[i].Texture.Name + "_Over");
            menu.game.speedButtons[i].TexturePush = menu.game.ContentLoad<TextureSections>(menu.game.speedButtons[i].Texture.Name + "_Push");
            menu.game.speedButtons[i].TextureDisabled = menu.game.ContentLoad<TextureSections>(menu.game.speedButtons[i].Texture.Name + "_Disabled");
          }
          // Animations run at the new speed only while the game is in Start or Resume; otherwise
          // they are held at 0.
          menu.game.SetAnimationSpeed(menu.game.GameState == GameStates.Start || menu.game.GameState == GameStates.Resume ? menu.game.SimulationStepsPerSecond : 0);
        }
      }

      internal sealed partial class ButtonStateScope
      {
        /// <summary>
        /// Holds field for field the values that ApplyButtonStates keeps in locals for one control.
        /// </summary>
        public GameApp.ControlStyleScope style;
        public GameApp.StateScope stateScope;
        public GameApp.LevelScope levelScope;
        public GameApp.SoundScope soundScope;
        public GameApp.MenuScope menu;
        public SpriteFont[] _font;
        public Color?[] _textColor;
        public Vector2?[] _textScale;
        public string[][] _particle;
        public List<Particle> currentParticles;
        public GameApp.GroupsDescription.LevelState[] thisButtonState;
        public bool singleLineText;
        public Action<GameTime> HandleButtonStates;
        public Control control;
      }
    }
    #endregion
  }
}
