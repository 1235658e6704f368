using System;
using Game;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
  /// <summary>
  /// Tiles that react to characters. Each item takes part in both simulation steps for as long as
  /// it is not disposed.
  /// </summary>
  public abstract class Item : Tile
  {
    /// <summary>
    /// Directions a <see cref="Character" /> should turn when it turn to something unforeseen.
    /// </summary>
    public enum TurnDirections
    {
      None,
      Right,
      Around,
      Left
    };

    public Item( Vector2 currentPosition, string contentFolder ) : base( currentPosition, contentFolder )
    {
      // The game's step events hold these handlers, so an item is called every step until Dispose
      // removes them.
      Game.SimulationStep0 += new Action<GameTime>( OnSimulationStep0 );
      Game.SimulationStep1 += new Action<GameTime>( OnSimulationStep1 );
    }

    protected override void Dispose( bool disposing )
    {
      // Removing a new delegate works because delegates compare equal by target and method.
      Game.SimulationStep0 -= new Action<GameTime>( OnSimulationStep0 );
      Game.SimulationStep1 -= new Action<GameTime>( OnSimulationStep1 );
      base.Dispose( disposing );
    }

    /// <summary>
    /// Private forwarders keep the subscribed delegate fixed while derived classes override the
    /// virtual steps.
    /// </summary>
    void OnSimulationStep0( GameTime gameTime ) { SimulationStep0( gameTime ); }
    void OnSimulationStep1( GameTime gameTime ) { SimulationStep1( gameTime ); }

    protected virtual void SimulationStep0( GameTime gameTime ) { }
    protected virtual void SimulationStep1( GameTime gameTime ) { }

    /// <summary>
    /// <para> Tells if the <see cref="Item" /> object is passage of particularly the <see cref="Character" />. </para>
    /// <see cref="Wall" /> object i.e. it is impossible for <see cref="Character" /> to pass through overrides it and vice versa.
    /// </summary>
    public virtual bool IsPassable( Character character )
    {
      return true;
    }

    /// <summary>
    /// Name of the direction in question.
    /// </summary>
    public static string DirectionName( Vector2 direction )
    {
      // Only the four unit vectors have names, with +Y as Down. Any other vector, including zero
      // or a diagonal, gives "", so names built from it end in "_".
      if ( direction == Vector2.UnitY )
        return "Down";
      else if ( direction == -Vector2.UnitX )
        return "Left";
      else if ( direction == Vector2.UnitX )
        return "Right";
      else if ( direction == -Vector2.UnitY )
        return "Up";
      else
        return "";
    }

    /// <summary>
    /// Item 対象に対して、 effect を与える。 effect の内容は継承先によって定められる。
    /// </summary>
    public virtual string DoEffect( Character character )
    {
      // Null means no effect; overrides return a value only when something happened.
      return null;
    }
  }
}
