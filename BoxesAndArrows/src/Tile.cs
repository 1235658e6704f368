/*
 * Places each tile on an integer grid cell and keeps every live tile in a static list with a
 * per-cell index. Setting CurrentPosition raises the static CurrentPositionChanged event, whose
 * one handler, installed by Tiles, moves the tile between cells of a growable 2D array. A NaN
 * position means off the grid. Construction sets the cell before joining the list, and Dispose
 * moves the tile to NaN before leaving it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;

namespace Game
{
  public abstract class Tile : Particle
  {
    /// <summary>
    /// Attribute <see cref=" Tile" /> objects that should not be editable in a map.
    /// </summary>
    public class UnplaceableAttribute : Attribute { }

    public new GameApp Game { get { return base.Game as GameApp; } }

    /// <summary>
    /// <para> Gets the region where this <see cref="Tile" /> is currently located. </para>
    /// </summary>
    public virtual Vector2 CurrentPosition
    {
      get { return _currentPosition; }
      set
      {
        // A NaN component never compares equal, so the first assignment from the NaN start always
        // raises the event. Position is updated even when the cell is unchanged.
        if ( _currentPosition != value )
        {
          Vector2 old = _currentPosition;
          _currentPosition = value;
          if ( CurrentPositionChanged != null )
            CurrentPositionChanged( this, _currentPosition, old );
        }
        Position = _currentPosition;
      }
    }

    Vector2 _currentPosition = new Vector2( float.NaN, float.NaN );

    public static readonly IndexedTileReadOnlyCollection Tiles = null;

    static readonly List<Tile> tiles = new List<Tile>();

    static Tile()
    {
      Tiles = new IndexedTileReadOnlyCollection( tiles );
    }

    public Tile( Vector2 currentPosition, string contentFolder )
      : base( null, contentFolder )
    {
      // Set before tiles.Add, so the index handler sees Tiles without this tile.
      CurrentPosition = currentPosition;
      tiles.Add( this );
    }

    protected override void Dispose( bool disposing )
    {
      // Removes the tile from its cell while it still counts in Tiles. For the last tile, this
      // triggers the full reset in the index handler.
      CurrentPosition = new Vector2( float.NaN, float.NaN );
      tiles.Remove( this );
      base.Dispose( disposing );
    }

    public class IndexedTileReadOnlyCollection : ReadOnlyCollection<Tile>
    {
      public IndexedTileReadOnlyCollection( IList<Tile> list ) : base( list )
      {
        CurrentPositionChanged += ( tile, currentPosition, oldPosition ) =>
        {
          // Taken when the last tile leaves, since Tiles.Count still includes it; the whole grid
          // is dropped instead of removing one entry.
          if ( Tiles.Count < 2 && float.IsNaN( currentPosition.X ) )
          {
            left = 0;
            top = 0;
            map = null;
            return;
          }

          if ( !float.IsNaN( oldPosition.X ) )
          {
            int x = (int) oldPosition.X - left;
            int y = (int) oldPosition.Y - top;
            map[x, y].Remove( tile );
          }

          if ( !float.IsNaN( currentPosition.X ) )
          {
            int x = (int) currentPosition.X - left;
            int y = (int) currentPosition.Y - top;

            if ( map == null )
            {
              // The first placed tile becomes the origin: left and top are the grid coordinates of
              // map[0, 0].
              left = x;
              top = y;
              x = y = 0;
              map = new List<Tile>[ 1, 1 ];
              map[ 0, 0 ] = new List<Tile>();
            }
            else if ( x < 0 || y < 0 || x > map.GetLength( 0 ) - 1 || y > map.GetLength( 1 ) - 1 )
            {
              // Example: a 2x2 map at left = top = 0 and a tile at (-1, 3) give x = -1 and y = 3.
              // left becomes -1 and x becomes 0, and the new map is 3 by 5 (2 + 1 + 0, 2 + 0 + 3).
              // Old cells shift one column right, and the tile lands in m[0, 3].
              int l = left, t = top;
              if ( x < 0 )
              {
                left += x;
                x = 0;
              }
              if ( y < 0 )
              {
                top += y;
                y = 0;
              }
              List<Tile>[,] m = new List<Tile>[ map.GetLength( 0 ) + ( l - left ) + x, map.GetLength( 1 ) + ( t - top ) + y ];
              for ( int i = 0; i < m.GetLength( 0 ); i++ )
                for ( int j = 0; j < m.GetLength( 1 ); j++ )
                {
                  // Existing cell lists are reused, so tiles already indexed stay; every other
                  // cell gets an empty list, leaving no null entries.
                  if ( i - ( l - left ) >= 0 && i - ( l - left ) < map.GetLength( 0 ) && j - ( t - top ) >= 0 && j - ( t - top ) < map.GetLength( 1 ) )
                    m[ i, j ] = map[ i - ( l - left ), j - ( t - top ) ];
                  if ( m[ i, j ] == null )
                    m[ i, j ] = new List<Tile>();
                }
              map = m;
            }
            map[ x, y ].Add( tile );
          }
        };
      }

      public ReadOnlyCollection<Tile> this[ Vector2 currentPosition ]
      {
        get
        {
          // Coordinates are truncated by the int cast. Cells outside the map, or no map at all,
          // yield the shared empty collection.
          if ( map != null && (int) currentPosition.X - left >= 0 && (int) currentPosition.X - left < map.GetLength( 0 ) && (int) currentPosition.Y - top >= 0 && (int) currentPosition.Y - top < map.GetLength( 1 ) )
            return map[ (int) currentPosition.X - left, (int) currentPosition.Y - top ].AsReadOnly();
          return empty;
        }
      }

      static readonly ReadOnlyCollection<Tile> empty = Array.AsReadOnly( new Tile[ 0 ] );

      int left;
      int top;
      List<Tile>[ , ] map;
    }

    /// <summary>
    /// <para> Occurs when value of <see cref="CurrentPosition" /> property is changed. </para>
    /// </summary>
    delegate void CurrentPositionChangedDelegate( Tile tile, Vector2 currentPosition, Vector2 oldPosition );
    static event CurrentPositionChangedDelegate CurrentPositionChanged = null;

    /// <summary>
    /// Current animation on the <see cref="Tile" />.
    /// </summary>
    public static event Action<string, Vector2> AnimationSet = null;

    public override bool SetAnimation( string name, float lengthInSeconds, float start, float end, bool loop )
    {
      // Announces the animation name with the grid cell before delegating.
      if ( AnimationSet != null )
        AnimationSet( name, CurrentPosition );
      return base.SetAnimation( name, lengthInSeconds, start, end, loop );
    }
  }
}
