/*
 * Declares the enumerations nested in the partial GameApp class for game states, load modes,
 * button functions, game modes, results and winning conditions; they hold named values only.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Game
{
	public partial class GameApp : Game
	{
		#region Enums
		enum GameStates : Int32
		{
			Pause	= 0,
			Resume	= 1,
			Start	= 2
		}

		enum LoadModes : Int32
		{
			Default	= -1,
			Solve	= -2,
			ViewReplay	= -3
		}

		enum ButtonFunctions : Int32
		{
			AmbientVolume,
			ChooseSlot,
			ChooseSlotIcon,
			Exit,
			Exit_Level,
			Generic,
			Inbox,
			LanguageBack,
			LanguageDisplay,
			LanguageForward,
			LevelName,
			Link,
			Menu,
			MoreApps,
			MusicVolume,
			ReplayBack,
			ReplayBackFull,
			ReplayForward,
			ReplayForwardFull,
			Restart,
			Set_Joker,
			ShowAutoloadOnce,
			/// <summary>
			/// Solve is pinned to 22, which is the value it would get anyway after ShowAutoloadOnce
			/// at 21, so the members after it run on from 23.
			/// </summary>
			Solve	= 22,
			SolveEnd,
			SoundsVolume,
			Speed,
			SpotName,
			SpotNumber,
			Start,
			StepsDisplay,
			ToggleFullScreen,
			ViewReplay
		}

		public enum GameModes { Unknown = -1, Default, Reverse, Pathfinder, NonInteractive };

		public enum Results { None, Lost, Won };

		public enum WinningConditions { NoMoney, NoCrates };
		#endregion
	}
}
