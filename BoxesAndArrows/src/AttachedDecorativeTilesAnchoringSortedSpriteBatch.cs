/*
 * Keeps a set of Particle objects attached to a sprite, chosen by the sprite's current animation
 * from a shared table, and keeps them in step with it. The key is recomputed when the sprite is
 * built, when an animation is set and after each draw. When the key changes, the old particles are
 * dropped and new ones are made from the names the table holds for that key. Setters and the
 * visibility and draw order handlers copy each new value to every attached particle. Particles
 * dropped outside drawing may be held in a list and disposed at the next Draw or in Dispose.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Game
{
  public abstract class AttachedDecorativeTilesAnchoringSortedSpriteBatch : InterningSortedSpriteBatch
  {
    /// <summary>
    /// Maps an animation key, which is the animation name with any _Idle suffix removed, to a
    /// whitespace-separated list of Particle names. While it is null, no sprite gets attached
    /// tiles.
    /// </summary>
    public static Dictionary<string, string> AttachedDecorativeTiles;
    /// <summary>
    /// The key the current particles were built for. It is null while the sprite is hidden, so the
    /// next check rebuilds.
    /// </summary>
    private string attachedDecorativeTileKey;

    private readonly List<Particle> attachedDecorativeTileInstances = new List<Particle>();
    private readonly bool CreateAttachedDecorativeTiles = true;
    /// <summary>
    /// This is true only inside Draw. While it is set, particles replaced during the check are
    /// disposed at once instead of being held.
    /// </summary>
    private bool draw = false;
    /// <summary>
    /// Particles that have been taken off the sprite but are disposed later, at the next Draw or in
    /// Dispose.
    /// </summary>
    private readonly List<Particle> disposes = new List<Particle>();
    /// <summary>
    /// While this is true, every check rebuilds the particles even if the key is unchanged.
    /// </summary>
    public static bool ForceRefresh;

    public AttachedDecorativeTilesAnchoringSortedSpriteBatch(string name, string contentFolder, bool createAttachedDecorativeTiles) : base(name, contentFolder)
    {
      CreateAttachedDecorativeTiles = createAttachedDecorativeTiles;
      // With no animation set yet, the key falls back to Name.
      CheckCreateAttachedDecorativeTiles();
    }

    public override float AnimationSpeed
    {
      get { return base.AnimationSpeed; }
      set
      {
        base.AnimationSpeed = value;
        foreach (Particle i in attachedDecorativeTileInstances)
          i.AnimationSpeed = AnimationSpeed;
      }
    }

    public override Color Color
    {
      get { return base.Color; }
      set
      {
        base.Color = value;
        foreach (Particle i in attachedDecorativeTileInstances)
          if (i.ParticleSystem.UsesParentColor)
            i.Color = base.Color;
      }
    }

    public override Vector2 Position
    {
      get { return base.Position; }
      set
      {
        base.Position = value;
        foreach (Particle i in attachedDecorativeTileInstances)
          i.Position = Position;
      }
    }

    public override int Layer
    {
      get { return base.Layer; }
      set
      {
        if (Layer != value)
        {
          base.Layer = value;
          foreach (Particle i in attachedDecorativeTileInstances)
            i.Layer = Layer;
        }
      }
    }

    public override Vector2 Scale
    {
      get { return base.Scale; }
      set
      {
        // The comparison runs before base.Scale is overwritten, so only a real change reaches the
        // particles.
        if (base.Scale != value)
          foreach (Particle i in attachedDecorativeTileInstances)
            if (i.ParticleSystem.UsesParentScale)
              i.Scale = value;

        base.Scale = value;
      }
    }

    public override void Dispose()
    {
      // Held particles are disposed first, then the live ones, then the base sprite.
      foreach (Particle i in disposes)
        i.Dispose();
      disposes.Clear();

      foreach (Particle i in attachedDecorativeTileInstances)
        i.Dispose();
      attachedDecorativeTileInstances.Clear();

      base.Dispose();
    }

    protected override void OnDrawOrderChanged(object sender, EventArgs args)
    {
      base.OnDrawOrderChanged(sender, args);

      foreach (Particle i in attachedDecorativeTileInstances)
        i.DrawOrder = DrawOrder;
    }

    protected override void OnVisibleChanged(object sender, EventArgs args)
    {
      base.OnVisibleChanged(sender, args);

      foreach (Particle i in attachedDecorativeTileInstances)
        i.Visible = Visible;
    }

    public override bool SetAnimation(string name, float lengthInSeconds, float start, float end, bool loop)
    {
      var result = base.SetAnimation(name, lengthInSeconds, start, end, loop);

      CheckCreateAttachedDecorativeTiles();

      return result;
    }

    public override void Draw(GameTime gameTime)
    {
      draw = true;

      // Particles held back by the last key change are disposed here, before this frame is drawn.
      foreach (Particle i in disposes)
        i.Dispose();
      disposes.Clear();

      base.Draw(gameTime);

      // This check runs while draw is still true, so any particles replaced here are disposed at
      // once.
      CheckCreateAttachedDecorativeTiles();

      draw = false;
    }

    private void CheckCreateAttachedDecorativeTiles()
    {
      if (CreateAttachedDecorativeTiles)
      {
        string anim = Animation;
        if (string.IsNullOrEmpty(anim))
          anim = Name;

        // For example, Door_Idle becomes Door, so both animation names share one table entry.
        if (global::Game.Game.EndsWith(anim, "_Idle"))
          anim = anim.Substring(0, anim.Length - "_Idle".Length);

        if (anim != attachedDecorativeTileKey || ForceRefresh)
        {
          // An old particle is held only when the sprite is visible and not drawing, and the game
          // is simulating, the entry is null or its system ignores game time. Otherwise it is
          // disposed now.
          foreach (Particle instance in attachedDecorativeTileInstances)
            if (!draw && Visible && (global::Game.Game.Instance.Simulating || instance == null || !instance.ParticleSystem.UsesGameTime))
              disposes.Add(instance);
            else
              instance.Dispose();
          attachedDecorativeTileInstances.Clear();
          attachedDecorativeTileKey = Visible ? anim : null; // a hidden sprite gets its tiles once it is shown

          string attachedDecorativeTileList = null;
          // Count is zero after the Clear above. A key missing from the table leaves the sprite
          // with no particles.
          if (Visible && attachedDecorativeTileInstances.Count == 0 && AttachedDecorativeTiles != null && AttachedDecorativeTiles.TryGetValue(anim, out attachedDecorativeTileList))
          {
            // Split() with no arguments splits on whitespace, so the entry "Smoke Sparks" yields
            // two particles.
            foreach (string i in attachedDecorativeTileList.Split())
            {
              var instance = new Particle(i, "", this);

              instance.AnimationSpeed = AnimationSpeed;
              instance.Layer = Layer;

              instance.Position = Position;

              if (instance.ParticleSystem.UsesParentColor)
                instance.Color = Color;
              if (instance.ParticleSystem.UsesParentScale)
                instance.Scale = Scale;

              attachedDecorativeTileInstances.Add(instance);
            }
            this.attachedDecorativeTileKey = anim;
          }
        }
      }
    }
  }
}
