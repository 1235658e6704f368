using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace Game
{
	/// <summary>
	/// A switch: a character stepping on it turns the switchable items of its group into their switched items,
	/// and the switch itself into its switched switch.
	/// </summary>
	internal abstract class CommonSwitch: GroupedItem
	{
		public abstract GroupedItem SwitchedSwitch { get; }

		public abstract Type SwitchedSwitchType { get; }

		public CommonSwitch(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		public override string DoEffect(Character character)
		{
			base.DoEffect(character);
			// The switch fires only for a character standing on its own cell; any other call just
			// runs the base effect.
			if (character.CurrentPosition == CurrentPosition)
			{
				GroupedItem switched = SwitchSelf();
				// Adds the direction-specific animation after the generic "_DoEffect" one that
				// SwitchSelf set.
				switched.SetAnimation(switched.Name + "_DoEffect_" + DirectionName(character.Direction));
			}
			return null;
		}

		/// <summary>
		/// Replaces this switch by its switched switch and switches its group.
		/// </summary>
		protected GroupedItem SwitchSelf()
		{
			// Speed and group are copied before Dispose, so the replacement switch still controls
			// the same group.
			GroupedItem switched = SwitchedSwitch;
			switched.AnimationSpeed = AnimationSpeed;
			switched.Group = Group;
			Switch();
			switched.SetAnimation(switched.Name + "_DoEffect");
			Dispose();
			return switched;
		}

		/// <summary>
		/// Switches every switchable item of this switch's group.
		/// </summary>
		public void Switch()
		{
			// Loops over a snapshot, so items that are disposed or created while switching do not
			// disturb the enumeration.
			foreach (SwitchableItem item in new List<SwitchableItem>(SwitchableItem.SwitchableItems))
			{
				if (item.Group == Group)
				{
					SwitchableItem switched = item.SwitchedItem;
					switched.AnimationSpeed = item.AnimationSpeed;
					switched.Group = item.Group;
					switched.SetAnimation(switched.Name + "_DoEffect");
					item.Dispose();
				}
			}
		}
	}
}
