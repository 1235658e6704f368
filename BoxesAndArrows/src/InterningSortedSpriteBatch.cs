/*
 * Wraps an InternedSortedSpriteBatch made in the constructor and forwards almost every property
 * and call to it, passing itself as the third argument. The virtual members are the hooks that
 * subclasses override to keep attached items in step. The public _Invoke methods give outside
 * callers a route to the protected Dispose, visibility and draw order handlers, so the most
 * derived override runs. Dispose(bool) runs the inner object's base disposal and then raises
 * Disposed. Update does nothing here, and the update-order bookkeeping is only stored.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
  public abstract class InterningSortedSpriteBatch : IUpdateable, IDisposable
  {
    /// <summary>
    /// This is set once in the constructor, and every member below reads through it.
    /// </summary>
    private readonly InternedSortedSpriteBatch internedSortedSpriteBatch;

    public event EventHandler<EventArgs> Disposed;

    public virtual void Dispose()
    {
      // This forwards to the inner object. Disposed is raised only from Dispose(bool), not from
      // here.
      internedSortedSpriteBatch.Dispose();
    }

    protected virtual void Dispose(bool disposing)
    {
      internedSortedSpriteBatch._InvokeBaseDispose(disposing);
      // The shared EmptyEventArgs is reused, so no new object is made each time the event is
      // raised.
      if (Disposed != null)
        Disposed(this, EmptyEventArgs);
     }

    public virtual void Draw(GameTime gameTime) 
    {
      internedSortedSpriteBatch._InvokeBaseDraw(gameTime);
     }

    public bool Enabled
    {
      get
      {
         return internedSortedSpriteBatch.Enabled;
       }
      set
      {
         internedSortedSpriteBatch.Enabled = value;
       }
     }

    public event EventHandler<EventArgs> EnabledChanged
    {
      // The accessors are empty, so added handlers are dropped and never called.
      add { }
      remove { }
    }

    protected virtual void OnVisibleChanged(object sender, EventArgs args) 
    {
      internedSortedSpriteBatch._InvokeBaseOnVisibleChanged(sender, args);
     }

    protected virtual void OnDrawOrderChanged(object sender, EventArgs args) 
    {
      internedSortedSpriteBatch._InvokeBaseOnDrawOrderChanged(sender, args);
     }

    public virtual int UpdateOrder
    {
      get
      {
         return internedSortedSpriteBatch.UpdateOrder;
       }
      set
      {
         internedSortedSpriteBatch.UpdateOrder = value;
       }
     }

    public event EventHandler<EventArgs> UpdateOrderChanged
    {
      // As with EnabledChanged, subscribing here has no effect.
      add { }
      remove { }
    }

    /// <summary>
    /// These two fields are storage only, with plain get and set and no reads inside this class.
    /// </summary>
    private LinkedListNode<IUpdateable> _updateableNode;
    private bool _updateOrderChangePending;
    public LinkedListNode<IUpdateable> UpdateableNode
    {
      get { return _updateableNode; }
      set { _updateableNode = value; }
    }

    public bool UpdateOrderChangePending
    {
      get { return _updateOrderChangePending; }
      set { _updateOrderChangePending = value; }
    }

    /// <summary>
    /// This does nothing. Subclasses may override it.
    /// </summary>
    public virtual void Update(GameTime gameTime)
    {
    }

    public InterningSortedSpriteBatch(string name, string contentFolder)
    {
      // A null name falls back to the runtime type name, so an AudibleSortedSpriteBatch built with
      // null is named AudibleSortedSpriteBatch. This runs before any subclass constructor body, so
      // those bodies can already read Animation and Name.
      internedSortedSpriteBatch = InternedSortedSpriteBatch.CreateInstance(name ?? GetType().Name, contentFolder, this);
    }

    public Sprite.SpriteBlendState Blending
    {
      get { return internedSortedSpriteBatch.Blending; }
    }

    public virtual string Animation
    {
      // The animation is read-only here and changes only through SetAnimation.
      get { return internedSortedSpriteBatch.Animation; }
    }

    public string ContentFolder
    {
      get { return internedSortedSpriteBatch.ContentFolder; }
    }

    public Microsoft.Xna.Framework.Game Game
    {
      get { return internedSortedSpriteBatch.Game; }
    }

    public GraphicsDevice GraphicsDevice
    {
      get { return internedSortedSpriteBatch.GraphicsDevice; }
    }

    public virtual float Width
    {
      get { return internedSortedSpriteBatch.Width; }
    }

    public virtual float Height
    {
      get { return internedSortedSpriteBatch.Height; }
    }

    public string Name
    {
      get { return internedSortedSpriteBatch.Name; }
    }

    public virtual Microsoft.Xna.Framework.Color Color
    {
      get { return internedSortedSpriteBatch.Color; }
      set { internedSortedSpriteBatch.Color = value; }
    }

    public virtual int Layer
    {
      get { return internedSortedSpriteBatch.Layer; }
      set { internedSortedSpriteBatch.Layer = value; }
    }

    public virtual float Rotation
    {
      get { return internedSortedSpriteBatch.Rotation; }
      set { internedSortedSpriteBatch.Rotation = value; }
    }

    public virtual Vector2 Scale
    {
      get { return internedSortedSpriteBatch.Scale; }
      set { internedSortedSpriteBatch.Scale = value; }
    }

    public virtual int DrawOrder
    {
      get { return internedSortedSpriteBatch.DrawOrder; }
      set { internedSortedSpriteBatch.DrawOrder = value; }
    }

    public bool Visible
    {
      get { return internedSortedSpriteBatch.Visible; }
      set { internedSortedSpriteBatch.Visible = value; }
    }

    public Sprite.TilingHorizontalValue TilingHorizontal
    {
      get { return internedSortedSpriteBatch.TilingHorizontal; }
      set { internedSortedSpriteBatch.TilingHorizontal = value; }
    }

    public Sprite.TilingVerticalValue TilingVertical
    {
      get { return internedSortedSpriteBatch.TilingVertical; }
      set { internedSortedSpriteBatch.TilingVertical = value; }
    }

    /// <summary>
    /// AnimationSpeed, Position and SortPosition go through the inner object's _InvokeBase members,
    /// not its plain properties.
    /// </summary>
    public virtual float AnimationSpeed
    {
      get { return internedSortedSpriteBatch._InvokeBaseAnimationSpeed; }
      set { internedSortedSpriteBatch._InvokeBaseAnimationSpeed = value; }
    }

    public virtual Vector2 Position
    {
      get { return internedSortedSpriteBatch._InvokeBasePosition; }
      set { internedSortedSpriteBatch._InvokeBasePosition = value; }
    }

    public virtual Vector2 SortPosition
    {
      get { return internedSortedSpriteBatch._InvokeBaseSortPosition; }
    }

    /// <summary>
    /// This public method reaches the protected handler, so an override in a subclass, such as the
    /// one that fades out sound, runs.
    /// </summary>
    public void _InvokeOnVisibleChanged(object sender, EventArgs args)
    {
      OnVisibleChanged(sender, args);
    }

    public void _InvokeOnDrawOrderChanged(object sender, EventArgs args)
    {
      OnDrawOrderChanged(sender, args);
    }

    /// <summary>
    /// This public method reaches the protected Dispose(bool), which then raises Disposed.
    /// </summary>
    public void _InvokeDispose(bool disposing)
    {
      Dispose(disposing);
    }

    /// <summary>
    /// Subclasses call this first and then recheck their attached particles or sound, so the new
    /// animation is in place before the key is recomputed.
    /// </summary>
    public virtual bool SetAnimation(string name, float lengthInSeconds, float start, float end, bool loop)
    {
      return internedSortedSpriteBatch._InvokeBaseSetAnimation(name, lengthInSeconds, start, end, loop);
    }

    private static readonly EventArgs EmptyEventArgs = new EventArgs();
  }
}
