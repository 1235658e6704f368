/*
 * Keeps a static registry of every live switchable item: the constructor adds each instance,
 * Dispose removes it, and SwitchableItems exposes the list read-only.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Game
{
  abstract class SwitchableItem : GroupedItem
  {
    public static readonly System.Collections.ObjectModel.ReadOnlyCollection<SwitchableItem> SwitchableItems = null;
    static readonly List<SwitchableItem> switchableItems = new List<SwitchableItem>();
    static SwitchableItem()
    {
      // Wraps rather than copies the list, so later additions and removals show through.
      SwitchableItems = new System.Collections.ObjectModel.ReadOnlyCollection<SwitchableItem>( switchableItems );
    }
    public virtual SwitchableItem SwitchedItem { get { return null; } }
    public SwitchableItem( Vector2 currentPosition, string contentFolder ) : base( currentPosition, contentFolder )
    {
      switchableItems.Add( this );
    }
    protected override void Dispose( bool disposing )
    {
      switchableItems.Remove( this );
      base.Dispose( disposing );
    }
  }
}
