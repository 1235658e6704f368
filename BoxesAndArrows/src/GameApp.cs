/*
 * Holds the main game class's shared state and its start-up and shut-down handling. The
 * argument-array constructor reads Settings.ini into the shared user settings. It then hands the
 * stored full-screen flag and window size to the main constructor, which picks the language folder
 * and, given an Unlocked argument, seeds a separate progress file in the save slot when none
 * exists. On exit the volumes, language, screen mode and window size are written back to
 * Settings.ini, but only when that text differs from the stored file. The volume properties push
 * changes to live sound instances in currentSounds, and CountAchievement tallies named events into
 * per-achievement counters.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Game {
	using GameTime = Microsoft.Xna.Framework.GameTime;

	public partial class GameApp:Game {

		/// <summary>
		/// Translatable.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>> AchievementsCount = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>>();

		/// <summary>
		/// Each pair maps an achievement key to the event names that count toward it. A null list
		/// means the key itself is the only matching name, so "Obstacle_DoEffect" counts only an
		/// event of that exact name. The last pair has a null key, and CountAchievement skips it.
		/// </summary>
		private readonly System.Collections.ObjectModel.ReadOnlyCollection<System.Collections.Generic.KeyValuePair<string, System.Collections.ObjectModel.ReadOnlyCollection<string>>> Achievements = new System.Collections.ObjectModel.ReadOnlyCollection<System.Collections.Generic.KeyValuePair<string, System.Collections.ObjectModel.ReadOnlyCollection<string>>>(new System.Collections.Generic.KeyValuePair<string, System.Collections.ObjectModel.ReadOnlyCollection<string>>[] {
			new System.Collections.Generic.KeyValuePair<string, System.Collections.ObjectModel.ReadOnlyCollection<string>>(
				@"EatMushrooms", 
				new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[]{
					@"Mushrooms_DoEffect",
					@"RegrowingMushrooms_DoEffect"
				})
			),
			new System.Collections.Generic.KeyValuePair<string, System.Collections.ObjectModel.ReadOnlyCollection<string>>(
				@"InHole", 
				new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[]{
					@"FurEggInHole_Down_DoEffect",
					@"FurEggInHole_Left_DoEffect",
					@"FurEggInHole_Right_DoEffect",
					@"FurEggInHole_Up_DoEffect",
					@"LizardInHole_Down_DoEffect",
					@"LizardInHole_Left_DoEffect",
					@"LizardInHole_Right_DoEffect",
					@"LizardInHole_Up_DoEffect",
					@"RobotInHole_Down_DoEffect",
					@"RobotInHole_Left_DoEffect",
					@"RobotInHole_Right_DoEffect",
					@"RobotInHole_Up_DoEffect"
				})
			),
			new System.Collections.Generic.KeyValuePair<string, System.Collections.ObjectModel.ReadOnlyCollection<string>>(@"Obstacle_DoEffect", null),
			new System.Collections.Generic.KeyValuePair<string, System.Collections.ObjectModel.ReadOnlyCollection<string>>(
				@"Levels\_000_Menu\Help\01_Help_Gui", 
				null
			),
			new System.Collections.Generic.KeyValuePair<string, System.Collections.ObjectModel.ReadOnlyCollection<string>>(
				@"Levels\_000_Menu\Ingame\Lost", 
				null
			),
			new System.Collections.Generic.KeyValuePair<string, System.Collections.ObjectModel.ReadOnlyCollection<string>>(
				@"Levels\_000_Menu\Options", 
				null
			),
			new System.Collections.Generic.KeyValuePair<string, System.Collections.ObjectModel.ReadOnlyCollection<string>>(
				null,
				new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[]{
				})
			)
		});

		/// <summary>
		/// Readonly, yet the constructor may still extend it. An Unlocked argument turns it into
		/// "Progress_Unlocked", so that progress is kept apart from the normal file.
		/// </summary>
		private readonly string Progress = @"Progress";
		/// <summary>
		/// Prefixed to the progress name to form the storage path. With the defaults the path is
		/// "Slot0\Progress", or "Slot0\Progress_Unlocked" after the Unlocked argument.
		/// </summary>
		private string Slot = @"Slot0\";

		// ReSharper disable once InconsistentNaming
		protected const int MAP = 0, DRAGGEDORDER = 11, GUI = 998, OFFMAP = 997, EDITORGUI = 1021;
		private const int FADE = 2002;

		private GameApp.GameModes _gameMode;
		// ReSharper disable once InconsistentNaming
		public GameApp.GameModes GameMode {
			get { return this._gameMode; }
			protected set { this._gameMode = value; }
		}
		public GameApp.WinningConditions WinningCondition;

		// ReSharper disable once InconsistentNaming
		private readonly Vector2 OFFMAPPOSITION = new Vector2(0.5f * mapSize.X + 1, -0.5f * mapSize.Y);

		private GameApp.GameStates GameState = GameStates.Start;

		private GameApp.LoadModes LoadMode = GameApp.LoadModes.Default;

		private int postIntro = -1;

		// ReSharper disable once InconsistentNaming
		private Particle valid, invalid, draggedOrder, cantPlaceDraggedOrder, cantPlaceDraggedOrderBlocked, canChangeOrder, canChangeOrderMap, putBackDraggedOrder, orderFloor;
		// ReSharper disable once InconsistentNaming
		protected readonly System.Collections.Generic.List<Sprite> controls = new System.Collections.Generic.List<Sprite>();

		private string SystemMessage;
		// ReSharper disable once InconsistentNaming
		private string postAutoloadOnce = @"";

		private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> lastMessages = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();

		/// <summary>
		/// Starts with one placeholder pair so that index 0 always exists. The volume setters rely
		/// on that slot and skip it while its instance is null.
		/// </summary>
		private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Microsoft.Xna.Framework.Audio.SoundEffectInstance>> currentSounds = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Microsoft.Xna.Framework.Audio.SoundEffectInstance>>(new System.Collections.Generic.KeyValuePair<string, Microsoft.Xna.Framework.Audio.SoundEffectInstance>[] { new System.Collections.Generic.KeyValuePair<string, Microsoft.Xna.Framework.Audio.SoundEffectInstance>(null, null) });

		/// <summary>
		/// Holds one null element from the start, so index 0 can be read or replaced without first
		/// adding an entry.
		/// </summary>
		private readonly System.Collections.Generic.List<string> defaultSounds = new System.Collections.Generic.List<string>(new string[1]);

		// ReSharper disable once InconsistentNaming
		protected System.Action<Microsoft.Xna.Framework.GameTime> drawFnc;
		private System.Action<Microsoft.Xna.Framework.GameTime> updateFnc;
		// ReSharper disable once InconsistentNaming
		private int endLevelGUIMouseButtons = 0;
		/// <summary>
		/// NaN stands for "not set" here. Any comparison with NaN is false, so a test for it must
		/// use double.IsNaN.
		/// </summary>
		private double endLevelGUI = double.NaN;
		private float lastSpeedChange;
		private bool IsControlled = true;

		private readonly System.Collections.Generic.Dictionary<Button, string[][]> generics = new System.Collections.Generic.Dictionary<Button, string[][]>();

		private int jokers = 3;
		private bool jokerAvailable = true;

		private readonly System.Collections.Generic.List<string> usedIcons = new System.Collections.Generic.List<string>();

		private readonly System.Collections.Generic.Dictionary<Button, GroupsDescription.LevelState[]> buttonStates = new System.Collections.Generic.Dictionary<Button, GroupsDescription.LevelState[]>();

		// ReSharper disable once InconsistentNaming
		protected readonly SettingsValue Settings = new SettingsValue();

		/// <summary>
		/// Initializes a new instance of the <see cref="GameApp"/> class.
		/// </summary>
		public GameApp() : this(new string[0]) { }
		/// <summary>
		/// Loads Settings.ini into a new UserSettingsValue, which is stored in the static
		/// UserSettings and cast back to read IsFullScreen. C# evaluates arguments left to right,
		/// so UserSettings is assigned before UserSettings.WindowedSize is read in the next
		/// argument. This path always passes editorLaunched as false.
		/// </summary>
		public GameApp(string[] args) : this(((UserSettingsValue)Game.LoadSettings(Game.OpenStorageStream(@"Settings.ini", FileMode.Open), UserSettings = new UserSettingsValue())).IsFullScreen, UserSettings.WindowedSize, false, args) { }

		/// <summary>
		/// The base class gets full screen only when it is requested and no debugger is attached.
		/// This keeps a debugging session windowed.
		/// </summary>
		public GameApp(bool fullScreen, Vector2 windowedSize, bool editorLaunched, string[] args) : base(fullScreen && !Debugger.IsAttached, windowedSize, args) {
			this.editorLaunched = editorLaunched;
			// The four-argument constructor can be called directly, without the settings load, so
			// a default settings object is made in that case.
			if (UserSettings == null) {
				UserSettings = new UserSettingsValue();
			}
			// Uses the stored language if one is set, else the current culture's two-letter code.
			// For example, with no stored language under a German culture this yields
			// "Languages\de\".
			this.Language = @"Languages\" + (!String.IsNullOrEmpty(UserSettings.Language) ? UserSettings.Language : CultureInfo.CurrentCulture.TwoLetterISOLanguageName) + @"\";
			// Adds "ptc" to the extensions the content loader excludes.
			ContentLoadExcludeExtensions.Add(@"ptc");
			foreach (string arg in args) {
				if (arg == @"Unlocked") {
					this.Progress = this.Progress + @"_" + arg;
					// The using statement wraps only the following if. The seed file is written
					// only when the open yields null, so an existing Unlocked progress file is
					// never overwritten.
					using (Stream progress = Game.OpenStorageStream(this.Slot + this.Progress, FileMode.Open))
					if (progress == null) {
						// The entries are written in this order: story level entries, an empty
						// line, then an [AutoloadOnce] section listing cutscene level entries.
						string[] unlockedProgress = new string[] {
							@"Levels\Story\01_Egg 5828884187",
							@"Levels\Story\01_Liz 5828884187",
							@"Levels\Story\01_Rob 5828884187",
							@"Levels\Story\02_Egg 5828884187",
							@"Levels\Story\02_Liz 5828884187",
							@"Levels\Story\02_Rob 5828884187",
							@"Levels\Story\03_Egg 5828884187",
							@"Levels\Story\03_Liz 5828884187",
							@"Levels\Story\03_Rob 5828884187",
							@"Levels\Story\04_Egg 5828884187",
							@"Levels\Story\04_Liz 5828884187",
							@"Levels\Story\04_Rob 5828884187",
							@"Levels\Story\05_Egg 5828884187",
							@"Levels\Story\05_Liz 5828884187",
							@"Levels\Story\05_Rob 5828884187",
							@"Levels\Story\06_Liz 5828884187",
							@"Levels\Story\06_Rob&Egg 5828884187",
							@"Levels\Story\07_Egg&Liz 5828884187",
							@"Levels\Story\07_Rob 5828884187",
							@"Levels\Story\08_Egg 5828884187",
							@"Levels\Story\08_Rob&Liz 5828884187",
							@"Levels\Story\09_Rob,Egg&Liz 5828884187",
							@"",
							@"[AutoloadOnce]",
							@"Levels\Reverse\00_R_Cutscene\00_R_Cutscene 0022",
							@"Levels\Path_Crates\00_Path_Crates_Cutscene\00_Path_Crates_Cutscene 0021",
							@"Levels\Path_Money\00_Path_Money_Cutscene\00_Path_Money_Cutscene 0020",
							@"Levels\Missions\00_M_Cutscene\00_M_Cutscene 0019",
							@"Levels\Story\00_Story\00_Story 0000",
							@"Levels\Story\01_Rob\Cutscene_R1\01_Rob_1 0001",
							@"Levels\Story\01_Egg\Cutscene_E1\01_Egg_1 0002",
							@"Levels\Story\01_Liz\Cutscene_L1\01_Liz_1 0003",
							@"Levels\Story\02_Rob\Cutscene_R2\02_Rob_1 0004",
							@"Levels\Story\02_Egg\Cutscene_E2\02_Egg_1 0005",
							@"Levels\Story\02_Liz\Cutscene_L2\02_Liz_1 0006",
							@"Levels\Story\03_Rob\Cutscene_R3\03_Rob_1 0007",
							@"Levels\Story\03_Egg\Cutscene_E3\03_Egg_1 0008",
							@"Levels\Story\03_Liz\Cutscene_L3\03_Liz_1 0009",
							@"Levels\Story\03-04_Story\03-04_Story_1 0010",
							@"Levels\Story\04-05_Story\04-05_Story_1 0011",
							@"Levels\Story\05-06_Story\05-06_Story_1 0012",
							@"Levels\Story\06_Rob&Egg\Cutscene_RE\06_Rob&Egg_1 0013",
							@"Levels\Story\07_Egg&Liz\Cutscene_EL\07_Egg&Liz_1 0014",
							@"Levels\Story\08_Rob&Liz\Cutscene_RL\08_Rob&Liz_1 0015",
							@"Levels\Story\08-09_Story\08-09_Story_1 0016",
							@"Levels\Story\09_Rob,Egg&Liz\Cutscene_REL\09_Rob,Egg&Liz_1 0017",
							@"Levels\Story\10_Story\10_Story_1 0018"
						};
						// Opens the same slot path with FileMode.Create. The null check above
						// means no stream is open on that path at this point.
						using (StreamWriter writer = new StreamWriter(Game.OpenStorageStream(this.Slot + this.Progress, FileMode.Create))) {
							// The entries are joined with CRLF, and WriteLine adds one more line
							// ending after the last entry.
							writer.WriteLine(String.Join("\r\n", unlockedProgress));
						}
					}
				}
			}
		}

		/// <summary>
		/// Settings are not saved when the game runs from the editor or under a debugger. Any
		/// exception while building, comparing or writing is swallowed, so base.OnExiting always
		/// runs.
		/// </summary>
		protected override void OnExiting(object sender, ExitingEventArgs args) {
			if (!this.editorLaunched && !Debugger.IsAttached) {
				try {
					string content;
					// Uses the invariant culture so numbers keep a dot decimal separator. A volume
					// of 0.5 is written as "0.5" even under locales that use a comma.
					using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture)) {
						writer.WriteLine(@"[SoundsVolume]");
						writer.WriteLine(this.SoundsVolume.ToString(CultureInfo.InvariantCulture));
						writer.WriteLine();
						writer.WriteLine(@"[MusicVolume]");
						writer.WriteLine(this.MusicVolume.ToString(CultureInfo.InvariantCulture));
						writer.WriteLine();
						writer.WriteLine(@"[AmbientVolume]");
						writer.WriteLine(this.AmbientVolume.ToString(CultureInfo.InvariantCulture));
						writer.WriteLine();
						// The Language section is written only when a language was chosen
						// explicitly. An absent section lets the next start fall back to the
						// system culture.
						if (!String.IsNullOrEmpty(UserSettings.Language)) {
							writer.WriteLine(@"[Language]");
							writer.WriteLine(UserSettings.Language);
							writer.WriteLine();
						}
						// The live screen mode is copied back into UserSettings first, so the
						// written flag matches the window as it is when the game closes.
						UserSettings.IsFullScreen = GraphicsDeviceManager.IsFullScreen;
						writer.WriteLine(@"[IsFullScreen]");
						// WriteLine(bool) writes the flag as "True" or "False".
						writer.WriteLine(UserSettings.IsFullScreen);
						writer.WriteLine();
						// The window size is refreshed from the viewport only in windowed mode.
						// Exiting from full screen keeps the last windowed size rather than
						// storing the screen resolution.
						if (!UserSettings.IsFullScreen) {
							UserSettings.WindowedSize = new Vector2(base.GraphicsDevice.Viewport.Width, base.GraphicsDevice.Viewport.Height);
						}
						writer.WriteLine(@"[WindowedSize]");
						writer.WriteLine(UserSettings.WindowedSize.X.ToString(CultureInfo.InvariantCulture) + @" " + UserSettings.WindowedSize.Y.ToString(CultureInfo.InvariantCulture));
						writer.WriteLine();
						content = writer.ToString();
					}

					// Assume a change by default, so a missing or unreadable file leads to a
					// rewrite.
					bool changed = true;
					try {
						using (StreamReader reader = new StreamReader(Game.OpenStorageStream(@"Settings.ini", FileMode.Open))) {
							// This is an exact text comparison. Any difference in formatting, such
							// as line endings or number text, causes the file to be rewritten.
							if (reader.ReadToEnd() == content) {
								changed = false;
							}
						}
					} catch (Exception) {
						changed = true;
					}
					if (changed) {
						using (StreamWriter writer = new StreamWriter(Game.OpenStorageStream(@"Settings.ini", FileMode.Create))) {
							writer.Write(content);
						}
					}
				} catch (Exception) {
				}
			}
			base.OnExiting(sender, args);
		}

		/// <summary>
		/// The getter reads only the sprite batch's sound volume. The setter uses a chained
		/// assignment to give button sounds the same value.
		/// </summary>
		private float SoundsVolume {
			get { return AudibleSortedSpriteBatch.Sounds.Volume; }
			set {
				AudibleSortedSpriteBatch.Sounds.Volume =
				Button.Volume = value;
			}
		}

		private float _musicVolume = 1;
		private float MusicVolume {
			get { return this._musicVolume; }
			set {
				// Live instances are touched only when the value actually changes, so repeated
				// sets cost nothing.
				if(this._musicVolume != value) {
					this._musicVolume = value;
					if(this.currentSounds.Count > 0 && this.currentSounds[0].Value != null) { //0 is always music/ambient

						this.currentSounds[0].Value.Volume = this.MusicVolume;
					}
				}
			}
		}

		private float _ambientVolume = 1;
		private float AmbientVolume {
			get { return this._ambientVolume; }
			set {
				if (this._ambientVolume != value) {
					this._ambientVolume = value;
					// Starts at index 1 so that the music slot keeps its own volume. Null
					// instances are skipped.
					for(int i=1; i < this.currentSounds.Count; i++) { //0 is always music/ambient
						if(this.currentSounds[i].Value != null) {
							this.currentSounds[i].Value.Volume = this.AmbientVolume;
						}
					}
				}
			}
		}

		// ReSharper disable once InconsistentNaming
		protected Microsoft.Xna.Framework.Input.KeyboardState lastKeyState = new KeyboardState();
		// ReSharper disable once InconsistentNaming
		protected Microsoft.Xna.Framework.Input.MouseState lastMouseState = new MouseState();

		private Microsoft.Xna.Framework.Vector2 leftButtonDown = new Vector2(float.NaN, float.NaN);

		public string Language;

		protected string level = @"";
		protected string levelContent = @"";
		protected string levelDecorationContent = @"";
		protected string tileContentFolder = @"";
		private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> soundsByLevel = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();

		private readonly System.Collections.Generic.List<Microsoft.Xna.Framework.Audio.SoundEffectInstance> silence = new System.Collections.Generic.List<Microsoft.Xna.Framework.Audio.SoundEffectInstance>();

		public Action OnNewLevel;

		// ReSharper disable once InconsistentNaming
		private int solveSteps = -1;
		/// <summary>
		/// Starting min at positive infinity and max at negative infinity means any finite point
		/// compared against them replaces both.
		/// </summary>
		private Microsoft.Xna.Framework.Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity), max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
		// ReSharper disable once InconsistentNaming
		protected Microsoft.Xna.Framework.Vector2 moved = Microsoft.Xna.Framework.Vector2.Zero;
		private float timeLimit = float.NaN, defaultSpeed = 1;
		private int lastReplaySteps = -1;
		private double timeout = double.NaN;
		// ReSharper disable once InconsistentNaming
		private string autoloadOnce, autoLoadSpotLevel = @"";
		// ReSharper disable once InconsistentNaming
		private bool restarting = false, noFade = false;

		protected string LoadAdditiveTo;
		private int LoadAdditiveCount;
		private System.Converter<GameApp.Results, bool> GroupedLevelWon;

		// ReSharper disable once InconsistentNaming
		public long BuildingTicks;

		private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Particle[], Microsoft.Xna.Framework.Vector2[]>> putBackAnimations = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Particle[], Microsoft.Xna.Framework.Vector2[]>>();
		private readonly System.Collections.Generic.Dictionary<Type, Vector2> offmapPositions = new System.Collections.Generic.Dictionary<Type, Vector2>();
		private readonly System.Collections.Generic.List<Sprite> draggableCounterDisplays = new System.Collections.Generic.List<Sprite>();
		private readonly System.Collections.Generic.List<Particle> orderFloors = new System.Collections.Generic.List<Particle>();

// ReSharper disable once InconsistentNaming
		private System.Collections.Generic.Dictionary<string, string> lastConditionalDisplayParticles;

		// ReSharper disable once InconsistentNaming
		private long levelStartTicks;

		private Sprite black;

		private Button restart, exit_level, set_joker;
		private readonly System.Collections.Generic.List<Button> speedButtons = new System.Collections.Generic.List<Button>();

		// ReSharper disable once InconsistentNaming
		private GameApp.StaticBackgroundClass StaticBackground;

		protected System.Collections.Generic.Dictionary<Vector2, string> specificTileSets;
		private System.Collections.ObjectModel.ReadOnlyCollection<string> levels;

		private int steps, stepsLimit;
		// ReSharper disable once InconsistentNaming
		private bool putBack;

		// ReSharper disable once InconsistentNaming
		private readonly bool editorLaunched;
		private string saveReplayForLevel;

		private GameApp.Results _result = GameApp.Results.Won;
		/// <summary>
		/// Both coordinates are NaN at the start, so a float.IsNaN check is needed to tell whether
		/// a value was set.
		/// </summary>
		private Microsoft.Xna.Framework.Vector2 tutorial = new Vector2(float.NaN, float.NaN);

		private bool unPause = false;
		// ReSharper disable once InconsistentNaming
		private System.Action<Button> EscapePressed;

		// ReSharper disable once InconsistentNaming
		private bool viewingReplay;
		private Button replayBack, replayBackFull, replayForward, replayForwardFull, viewReplay;
		private Button menu;
		private Slider speed;
		private Button start, solve;

		// ReSharper disable once InconsistentNaming
		private void CountAchievement(string name, string id, bool add) {
			// Events are not counted when the game runs from the editor.
			if (!this.editorLaunched) {
				// A null id is turned into the empty string so it can serve as a dictionary key.
				if (String.IsNullOrEmpty(id)) {
					id = @"";
				}
				foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.ObjectModel.ReadOnlyCollection<string>> achievement in this.Achievements) {
					// Pairs with an empty or null key are ignored, which skips the closing
					// null-key pair.
					if (!String.IsNullOrEmpty(achievement.Key)) {
						// A null name list stands for a list holding only the key itself.
						System.Collections.ObjectModel.ReadOnlyCollection<string> names = achievement.Value ?? new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[] { achievement.Key });
						if (names.Contains(name)) {
							System.Collections.Generic.Dictionary<string, int> achievementDictionary = null;
							// Counters are grouped under the translated achievement key, so the
							// outer dictionary's keys depend on the current language.
							if(!this.AchievementsCount.TryGetValue(Localization.Translate(achievement.Key), out achievementDictionary)) {
								this.AchievementsCount[Localization.Translate(achievement.Key)] = (achievementDictionary = new System.Collections.Generic.Dictionary<string, int>());
							}
							int num = 0;
							// When add is false, num stays 0, so the counter is reset to 1 instead
							// of being incremented. For example, a stored 2 becomes 3 with add
							// true, but 1 with add false.
							if(add) {
								achievementDictionary.TryGetValue(id, out num);
							}

							// A missing id leaves num at 0, so the first count is 1. For example,
							// "LizardInHole_Up_DoEffect" with id "" matches "InHole", and its ""
							// counter goes from absent to 1.
							achievementDictionary[id] = num + 1;
							// Only the first matching achievement is counted, even if a name
							// appears in more than one list.
							break;
						}
					}
				}
			}
		}
	}
}
