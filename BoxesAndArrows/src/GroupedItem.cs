using System;
using Game;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
  /// <summary>
  /// Item with an overlay sprite tinted by its group; position, layer, visibility, speed and
  /// animation are mirrored onto the overlay.
  /// </summary>
  public abstract class GroupedItem : Item
  {
    /// <summary>
    /// <para> Colors representing groups of reciprocal items. </para>
    /// </summary>
    public static readonly Color[] Colors = new Color[] { Color.Red, Color.Green, Color.Blue, Color.Cyan, Color.Magenta, Color.Yellow };

    /// <summary>
    /// <para> Gets or sets the group of this item. </para>
    /// The color, the same as of particular reciprocal item, 
    /// is given in the texture of this item, and this item is managed by group.
    /// </summary>
    public uint Group
    {
      get { return _group; }
      set
      {
        // Wraps both ways: decrementing 0 gives uint.MaxValue, which is negative as int and
        // becomes 5, the last group; 6 becomes 0.
        if ( (int) value < 0 ) value = (uint) ( Colors.Length - 1 );
        if ( value >= Colors.Length ) value = 0;
        _group = value;
        if ( colorSprite != null ) colorSprite.Color = Colors[ _group ];
      }
    }

    public GroupedItem( Vector2 currentPosition, string contentFolder ) : base( currentPosition, contentFolder )
    {
      // Built without a content folder there is no overlay, hence the null checks throughout.
      if ( contentFolder != null )
      {
        colorSprite = new Particle( Name + "_Color", ContentFolder );
        colorSprite.ParticleSystem.UsesGameTime = ParticleSystem.UsesGameTime;
        // Runs the Position override so the overlay takes the item's position; Group = 0 likewise
        // sets its color.
        Position = Position;
        Group = 0;
      }
    }

    protected override void Dispose( bool disposing )
    {
      if ( colorSprite != null ) colorSprite.Dispose();
      base.Dispose( disposing );
    }
    protected override void OnVisibleChanged( object sender, EventArgs args )
    {
      if ( colorSprite != null ) colorSprite.Visible = Visible;
      base.OnVisibleChanged( sender, args );
    }

    public override bool SetAnimation( string name, float lengthInSeconds, float start, float end, bool loop )
    {
      bool ret = base.SetAnimation( name, lengthInSeconds, start, end, loop );
      if ( colorSprite != null )
      {
        if ( !string.IsNullOrEmpty( name ) )
        {
          // The overlay animation gets "_Color" before the first underscore: "Switch_Up" becomes
          // "Switch_Color_Up". Names without an underscore pass unchanged.
          int sep = name.IndexOf( '_' );
          if ( sep != -1 )
            name = name.Substring( 0, sep ) + "_Color" + name.Substring( sep ); // "_Up"
        }
        colorSprite.SetAnimation( name, lengthInSeconds, start, end, loop );
      }
      return ret;
    }

    /// <summary>
    /// Frames (*.339 sec.) that elapse during one cycle of animation.
    /// </summary>
    public override float AnimationSpeed
    {
      get { return base.AnimationSpeed; }
      set
      {
        base.AnimationSpeed = value;
        if ( colorSprite != null )
          colorSprite.AnimationSpeed = value;
      }
    }

    /// <summary>
    /// <para> Gets and sets the location of this <see cref="GroupedItem" /> object in screen coordinate. </para>
    /// </summary>
    public override Vector2 Position
    {
      get { return base.Position; }
      set
      {
        base.Position = value;
        if ( colorSprite != null ) colorSprite.Position = Position;
      }
    }

    /// <summary>
    /// <para> Layer on which this tile is displayed. </para>
    /// </summary>
    public override int Layer
    {
      get { return base.Layer; }
      set
      {
        base.Layer = value;
        if ( colorSprite != null ) colorSprite.Layer = Layer;
      }
    }

    uint _group;

    readonly Particle colorSprite;
  }
}
