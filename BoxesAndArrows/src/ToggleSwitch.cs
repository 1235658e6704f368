/*
 * A common switch whose switched form is a SwitchedToggleSwitch at the same cell and content
 * folder, given both as a new instance and as its type.
 */
using Microsoft.Xna.Framework;
using System;

namespace Game
{
	internal class ToggleSwitch: CommonSwitch
	{
		public override GroupedItem SwitchedSwitch
		{
			get {return new SwitchedToggleSwitch(CurrentPosition, ContentFolder);}
		}

		public override Type SwitchedSwitchType
		{
			get { return typeof(SwitchedToggleSwitch); }
		}

		public ToggleSwitch(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		ToggleSwitch()
			: this(Vector2.Zero, null)
		{
		}
	}
}
