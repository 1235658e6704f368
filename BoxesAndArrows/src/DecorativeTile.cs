using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Game
{
  /// <summary>
  /// A decoration of a level (its .dcr lines), placed on the screen rather than on the map; it runs in real time.
  /// </summary>
  public class DecorativeTile : Particle
  {
    public static readonly ReadOnlyCollection<DecorativeTile> DecorativeTiles;
    /// <summary>
    /// Tiles stay in creation order. Callers record Count before loading and treat every later
    /// index as a newly added tile.
    /// </summary>
    static readonly List<DecorativeTile> decorativeTiles = new List<DecorativeTile>();

    static DecorativeTile()
    {
      DecorativeTiles = decorativeTiles.AsReadOnly();
    }

    public DecorativeTile(string name) : base(name, "")
    {
      // Game time is not used, so the tile keeps animating in real time.
      ParticleSystem.UsesGameTime = false;
      decorativeTiles.Add(this);
    }

    protected override void Dispose(bool disposing)
    {
      decorativeTiles.Remove(this);
      base.Dispose(disposing);
    }
  }
}
