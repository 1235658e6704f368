/*
 * Ends the game when a character steps onto a gate cell it may not pass, and replaces that
 * character with a one-shot animation tile. GateD<T> lets characters of types deriving from T
 * through. It finds the replacement by reflection, building a type name from the character's
 * animation base name, the gate's Name and the facing direction. The Unplaceable Lizard and Robot
 * classes below are the tiles that this lookup can find.
 */
using System;
using System.Reflection;
using Game;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
  abstract class GateD<T> : Item where T : Character
  {
    public GateD( Vector2 currentPosition, string contentFolder ) : base( currentPosition, contentFolder ) { }

    public override string DoEffect( Character character )
    {
      base.DoEffect( character );
      // Positions are compared exactly, so the character must sit on the gate's own cell; only
      // proper subclasses of T pass.
      if ( character.CurrentPosition == CurrentPosition && !character.GetType().IsSubclassOf( typeof( T ) ) )
      {
        Game.Result = GameApp.Results.Lost;
        // Example: a character with AnimationBaseName "Lizard" facing Vector2.UnitY at a gate
        // whose Name is "GateFurEggD" gives Game.LizardInGateFurEggD_Down. If no such type exists,
        // the game stays lost and the character is not disposed.
        Type outType = Type.GetType( GetType().Namespace + "." + character.AnimationBaseName + "In" + Name + "_" + DirectionName( character.Direction ) );
        if ( outType != null && outType.IsSubclassOf( typeof( Tile ) ) )
        {
          // Only a public (Vector2, string) constructor is looked up, matching the one each
          // replacement class declares.
          ConstructorInfo cinfo = outType.GetConstructor( new Type[] { typeof( Vector2 ), typeof( string ) } );
          if ( cinfo != null )
          {
            // The new tile takes the character's cell. The as-cast cannot yield null because the
            // type was checked to derive from Tile.
            Tile t = cinfo.Invoke( new object[] { character.CurrentPosition, ContentFolder } ) as Tile;
            t.AnimationSpeed = AnimationSpeed;
            // Plays once over one second, from start 0 to end 1, without looping.
            t.SetAnimation( character.AnimationBaseName + "In" + Name + "_" + DirectionName( character.Direction ) + "_DoEffect", 1, 0, 1, false );
            // Disposed only after its cell, direction and name have been read for the replacement.
            character.Dispose();
          }
        }
      }
      // Returns null whether or not the effect fired.
      return null;
    }
  }

  class GateFurEggD : GateD<FurEgg>
  {
    public GateFurEggD( Vector2 currentPosition, string contentFolder ) : base( currentPosition, contentFolder ) { }
    /// <summary>
    /// The parameterless constructor passes Vector2.Zero and a null content folder.
    /// </summary>
    GateFurEggD() : this( Vector2.Zero, null ) { }
  }

  /// <summary>
  /// Marked as not editable in a map.
  /// </summary>
  [Tile.Unplaceable]
  class LizardInGateFurEggD_Down : Item
  {
    public LizardInGateFurEggD_Down( Vector2 currentPosition, string contentFolder )
      : base( currentPosition, contentFolder ) { }
    LizardInGateFurEggD_Down() : this( Vector2.Zero, null ) { }
  }

  [Tile.Unplaceable]
  class LizardInGateFurEggD_Left : Item
  {
    public LizardInGateFurEggD_Left( Vector2 currentPosition, string contentFolder )
      : base( currentPosition, contentFolder ) { }
    LizardInGateFurEggD_Left() : this( Vector2.Zero, null ) { }
  }

  [Tile.Unplaceable]
  class LizardInGateFurEggD_Right : Item
  {
    public LizardInGateFurEggD_Right( Vector2 currentPosition, string contentFolder )
      : base( currentPosition, contentFolder ) { }
    LizardInGateFurEggD_Right() : this( Vector2.Zero, null ) { }
  }

  [Tile.Unplaceable]
  class LizardInGateFurEggD_Up : Item
  {
    public LizardInGateFurEggD_Up( Vector2 currentPosition, string contentFolder )
      : base( currentPosition, contentFolder ) { }
    LizardInGateFurEggD_Up() : this( Vector2.Zero, null ) { }
  }

  [Tile.Unplaceable]
  class RobotInGateFurEggD_Down : Item
  {
    public RobotInGateFurEggD_Down( Vector2 currentPosition, string contentFolder )
      : base( currentPosition, contentFolder ) { }
    RobotInGateFurEggD_Down() : this( Vector2.Zero, null ) { }
  }

  [Tile.Unplaceable]
  class RobotInGateFurEggD_Left : Item
  {
    public RobotInGateFurEggD_Left( Vector2 currentPosition, string contentFolder )
      : base( currentPosition, contentFolder ) { }
    RobotInGateFurEggD_Left() : this( Vector2.Zero, null ) { }
  }

  [Tile.Unplaceable]
  class RobotInGateFurEggD_Right : Item
  {
    public RobotInGateFurEggD_Right( Vector2 currentPosition, string contentFolder )
      : base( currentPosition, contentFolder ) { }
    RobotInGateFurEggD_Right() : this( Vector2.Zero, null ) { }
  }

  [Tile.Unplaceable]
  class RobotInGateFurEggD_Up : Item
  {
    public RobotInGateFurEggD_Up( Vector2 currentPosition, string contentFolder )
      : base( currentPosition, contentFolder ) { }
    RobotInGateFurEggD_Up() : this( Vector2.Zero, null ) { }
  }
}
