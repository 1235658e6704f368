using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Game
{
	// The program itself, started as a player starts it, with its saves in a home of its own.
	public class ProgramTests
	{
		static string Run(string program, string arguments)
		{
			using (var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true }))
			{
				// The output is read to the end before waiting, so a full pipe cannot stall both
				// the process and the wait.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		// A click of the mouse at a point of the window (640 x 400: the GUI's 1280 x 720 at half size, in the middle).
		static void Click(string window, string point)
		{
			Run("xdotool", "mousemove --window " + window + " " + point + " mousedown 1 sleep 0.1 mouseup 1");
		}

		[Fact]
		public void UnlockedWritesTheUnlockedProgressAndTheUserSettingsReadAtStartAreWrittenOnExit()
		{
			// A home for each test process, so the settings and saves here are its own.
			var home = Path.Combine(Path.GetTempPath(), "BoxesAndArrowsProgram" + Environment.ProcessId);
			var storage = Path.Combine(home, "My Games", "Boxes and Arrows");
			Directory.CreateDirectory(storage);
			File.WriteAllText(Path.Combine(storage, "Settings.ini"), "[MusicVolume]\n0.3\n[Language]\nde\n[IsFullScreen]\nFalse\n[WindowedSize]\n640 400\n");
			var progress = Path.Combine(storage, "Slot0", "Progress_Unlocked");

			var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BoxesAndArrows.dll"));
			start.ArgumentList.Add("Unlocked");
			// HOME decides where My Games lies, so the program reads and writes under the home
			// made here.
			start.Environment["HOME"] = home;
			using (var game = Process.Start(start))
			{
				// --sync waits until the process has a window; the first id found is used.
				var window = Run("xdotool", "search --sync --pid " + game.Id).Trim().Split('\n')[0];
				for (int i = 0; i < 300 && !game.HasExited; i++) // a click opens the black cover, the menu's Exit ends the program
				{
					Click(window, i < 10 ? "320 200" : "130 320");
					Thread.Sleep(500);
				}
				Assert.True(game.WaitForExit(1000));
				Assert.Equal(0, game.ExitCode);
			}

			Assert.StartsWith("Levels\\Story\\01_Egg 5828884187\r\n", File.ReadAllText(progress));
			// Settings missing from the file are written with 0.65, the ones read are kept, and
			// each section is followed by a blank line.
			Assert.Equal("[SoundsVolume]\n0.65\n\n[MusicVolume]\n0.3\n\n[AmbientVolume]\n0.65\n\n[Language]\nde\n\n[IsFullScreen]\nFalse\n\n[WindowedSize]\n640 400\n\n", File.ReadAllText(Path.Combine(storage, "Settings.ini")));
			Assert.False(File.Exists(Path.Combine(storage, "Crash.log")));
		}
	}
}
