/*
 * Unplaceable switch in its switched state; switching back yields a new ToggleSwitch at the same
 * position and content folder, while SwitchedSwitchType names that type without building one.
 */
using Microsoft.Xna.Framework;
using System;

namespace Game
{
	[UnplaceableAttribute]
	internal class SwitchedToggleSwitch: CommonSwitch
	{
		public override GroupedItem SwitchedSwitch
		{
			get {return new ToggleSwitch(CurrentPosition, ContentFolder);}
		}

		public override Type SwitchedSwitchType
		{
			get { return typeof(ToggleSwitch); }
		}

		public SwitchedToggleSwitch(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		SwitchedToggleSwitch()
			: this(Vector2.Zero, null)
		{
		}
	}
}
