/*
 * Keeps world snapshots keyed by simulation step in a sorted dictionary. Record drops the snapshot
 * at that step and any later, captures every tile by reflection, then evicts the oldest snapshots
 * while the estimated total exceeds MaxSize. Latest finds the newest recorded step not after a
 * given one. Restore needs such a recorded key; it disposes all tiles and rebuilds them from that
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;

namespace Game
{
	/// <summary>
	/// The world as it was at each recorded simulation step: every tile with its state, and the active species.
	/// </summary>
	internal class StateBuffer
	{
		public static readonly StateBuffer Instance = new StateBuffer();

		/// <summary>
		/// Bytes the recorded states may take (roughly); the oldest go first. 0: no bound.
		/// </summary>
		public static ulong MaxSize;

		class TileState
		{
			public Type Type;
			public string ContentFolder;
			public Vector2 CurrentPosition;
			public int Layer;
			public int UpdateOrder;
			public bool Visible;
			public string Animation;
			public readonly List<KeyValuePair<FieldInfo, object>> Fields = new List<KeyValuePair<FieldInfo, object>>();
			public TileState Order;
		}

		class State
		{
			public string TileContentFolder;
			public Type Active;
			public ulong Size;
			public readonly List<TileState> Tiles = new List<TileState>();
		}

		readonly SortedDictionary<int, State> states = new SortedDictionary<int, State>();
		/// <summary>
		/// Running sum of the held states' Size; Record and Clear keep it in step with the
		/// dictionary.
		/// </summary>
		ulong size;

		public void Record(int steps, string tileContentFolder)
		{
			Clear(steps);
			State state = new State { TileContentFolder = tileContentFolder, Active = Character.Active };
			foreach (Tile tile in Tile.Tiles)
				state.Tiles.Add(Capture(tile, state));
			states[steps] = state;
			size += state.Size;
			// Sorted keys make the first entry the oldest step, so each pass removes one state and
			// then breaks, since the dictionary can't change while it is being enumerated. The
			// newest state stays even if it alone exceeds MaxSize: with MaxSize 100 and two states
			// of 60, one state of 60 remains.
			while (MaxSize > 0 && size > MaxSize && states.Count > 1)
				foreach (KeyValuePair<int, State> oldest in states)
				{
					size -= oldest.Value.Size;
					states.Remove(oldest.Key);
					break;
				}
		}

		public void Clear(int steps)
		{
			// The keys are copied first because removing from the dictionary while enumerating it
			// throws.
			foreach (int recorded in new List<int>(states.Keys))
				if (recorded >= steps)
				{
					size -= states[recorded].Size;
					states.Remove(recorded);
				}
		}

		/// <summary>
		/// The latest recorded step not after steps; int.MinValue if there is none.
		/// </summary>
		public int Latest(int steps)
		{
			// With steps 0, 10 and 20 recorded, Latest(15) returns 10 and Latest(-1) returns
			// int.MinValue.
			int latest = int.MinValue;
			foreach (int recorded in states.Keys)
				if (recorded <= steps)
					latest = recorded;
			return latest;
		}

		/// <summary>
		/// Replaces every tile by the tiles recorded at steps; returns the tile content folder of then.
		/// </summary>
		public string Restore(int steps)
		{
			State state = states[steps];
			// The loop ends only if each Dispose takes its tile out of Tile.Tiles.
			while (Tile.Tiles.Count > 0)
				Tile.Tiles[0].Dispose();
			foreach (TileState tileState in state.Tiles)
			{
				Tile tile = Create(tileState);
				tile.Layer = tileState.Layer;
				tile.UpdateOrder = tileState.UpdateOrder;
				tile.Visible = tileState.Visible;
				if (tileState.Order != null)
				{
					Order order = (Order)Create(tileState.Order);
					order.Dispose();
					((Character)tile).Order = order;
					tile.CurrentPosition = tileState.CurrentPosition;
				}
				if (!string.IsNullOrEmpty(tileState.Animation) && tileState.Animation != tile.Animation)
					tile.SetAnimation(tileState.Animation, 1, 0, 1, true);
			}
			Character.Active = state.Active;
			return state.TileContentFolder;
		}

		static TileState Capture(Tile tile, State state)
		{
			TileState tileState = new TileState { Type = tile.GetType(), ContentFolder = tile.ContentFolder, CurrentPosition = tile.CurrentPosition, Layer = tile.Layer, UpdateOrder = tile.UpdateOrder, Visible = tile.Visible, Animation = tile.Animation };
			// Walks from the concrete type up to, but not including, Tile, taking each level's own
			// fields once. Readonly fields and reference fields other than strings are skipped,
			// and an Order value is captured as a nested tile state.
			for (Type type = tile.GetType(); type != typeof(Tile); type = type.BaseType)
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					object value = field.GetValue(tile);
					if (value is Order)
						tileState.Order = Capture((Order)value, state);
					else if (!field.IsInitOnly && (field.FieldType.IsValueType || field.FieldType == typeof(string)))
						tileState.Fields.Add(new KeyValuePair<FieldInfo, object>(field, value));
				}
			// Estimated bytes: 64 per tile plus 16 per field, so a tile with three fields adds
			// 112.
			state.Size += 64 + 16 * (ulong)tileState.Fields.Count;
			return tileState;
		}

		static Tile Create(TileState tileState)
		{
			// GetConstructor with only parameter types finds public constructors alone, so each
			// captured tile type needs a public (Vector2, string) constructor.
			Tile tile = (Tile)tileState.Type.GetConstructor(new Type[] { typeof(Vector2), typeof(string) }).Invoke(new object[] { tileState.CurrentPosition, tileState.ContentFolder });
			foreach (KeyValuePair<FieldInfo, object> field in tileState.Fields)
				field.Key.SetValue(tile, field.Value);
			if (tile is GroupedItem)
				((GroupedItem)tile).Group = ((GroupedItem)tile).Group;
			return tile;
		}
	}
}
