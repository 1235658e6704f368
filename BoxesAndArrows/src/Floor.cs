using Microsoft.Xna.Framework;

namespace Game
{
  /// <summary>
  /// Ground of the map: characters walk and orders are placed only where there is a tile.
  /// </summary>
  public class Floor : Tile
  {
    public Floor( Vector2 currentPosition, string contentFolder ) : base( currentPosition, contentFolder ) { }
    /// <summary>
    /// Parameterless constructor: origin position and no content folder.
    /// </summary>
    Floor() : this( Vector2.Zero, null ) { }
  }
}
