/*
 * Runs the game and, outside a debugger, records any crash. With a debugger attached, exceptions
 * propagate uncaught. Otherwise a ThreadAbortException is ignored, and any other exception is
 * appended to Crash.log with a timestamp, after which the process exits with code 1.
 */
using System;
using System.IO;
using System.Linq;

namespace Game
{
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main( string[] args )
    {
      if ( System.Diagnostics.Debugger.IsAttached )
      {
        using ( GameApp game = new GameApp( args ) )
        {
          game.Run();
        }
      }
      else
      {
        try
        {
          using ( GameApp game = new GameApp( args ) )
          {
            game.Run();
          }
        }
        catch ( System.Threading.ThreadAbortException ) { }
        catch ( Exception e )
        {
          using ( StreamWriter sw = new StreamWriter( Game.OpenStorageStream( "Crash.log", FileMode.Append ) ) )
          {
            sw.WriteLine( DateTime.Now.ToString() );
            sw.WriteLine();
            sw.Write( e.ToString() );
            sw.WriteLine();
            sw.WriteLine();
          }
          Environment.Exit( 1 );
        }
      }
    }
  }
}
