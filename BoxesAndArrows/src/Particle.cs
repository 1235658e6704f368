using System.Collections.Generic;

namespace Game
{
  /// <summary>
  /// An audible sprite batch with the particle system settings it is drawn with; every tile, decoration and effect is one.
  /// </summary>
  public class Particle : AudibleSortedSpriteBatch
  {
    /// <summary>
    /// UsesGameTime defaults to true, and a child built with a Particle parent copies it from that
    /// parent.
    /// </summary>
    public class ParticleSystemValue
    {
      /// <summary>Animations and sounds follow the game's simulation (paused with it) instead of the real time.</summary>
      public bool UsesGameTime = true;
      public bool UsesParentColor;
      public bool UsesParentScale;
    }

    public readonly ParticleSystemValue ParticleSystem = new ParticleSystemValue();

    /// <summary>
    /// Particles that emit particles of their own (particle systems loaded from .ptc files); this game ships none.
    /// </summary>
    public static readonly List<Particle> Emitters = new List<Particle>();

    public Particle(string name, string contentFolder) : base(name, contentFolder, true) { }

    public Particle() : this(null, "") { }

    public Particle(string name, string contentFolder, AttachedDecorativeTilesAnchoringSortedSpriteBatch parent) : base(name, contentFolder, true)
    {
      // A parent that is not a Particle leaves the default in place.
      if (parent is Particle)
        ParticleSystem.UsesGameTime = ((Particle)parent).ParticleSystem.UsesGameTime;
    }

    public static void DisposeAll()
    {
      // Disposes Emitters[0] until the list is empty. This ends only if each Dispose removes that
      // particle from Emitters.
      while (Emitters.Count > 0)
        Emitters[0].Dispose();
    }

    public bool SetAnimation(string name)
    {
      // The defaults are one second over the whole 0..1 range, without looping.
      return SetAnimation(name, 1, 0, 1, false);
    }

    public bool SetAnimation(string name, float lengthInSeconds)
    {
      return SetAnimation(name, lengthInSeconds, 0, 1, false);
    }

    /// <summary>
    /// Shows the sprite <paramref name="name" /> of the content folder <paramref name="contentFolder" />.
    /// </summary>
    public bool SetTexture(string name, string contentFolder)
    {
      // The "@" prefix makes SortedSpriteBatch skip its own ContentFolder, so contentFolder + name
      // is the whole path. A texture loops.
      return SetAnimation("@" + contentFolder + name, 1, 0, 1, true);
    }
  }
}
