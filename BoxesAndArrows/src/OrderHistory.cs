/*
 * Keeps a sorted log of order placements and resets, one string per entry as "step Name X Y" with
 * an optional " Reset" suffix, exposed read-only through Orders. Record adds an entry or cancels a
 * matching placement, Clear drops entries from a step on along with StateBuffer states, and Save
 * and Load use a leading step-count line. Every entry must start with an integer step, since each
 * method parses it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace Game
{
	internal static class OrderHistory
	{
		static readonly List<string> Buffer = new List<string>();

		public static readonly ReadOnlyCollection<string> Orders = new ReadOnlyCollection<string>(Buffer);

		public static void Record(int steps, Tile order, bool reset)
		{
			bool found = false;
			// Scans backwards only over the tail at this step or later, which sorting keeps at the
			// end; for step 1 the step-0 entries are scanned too.
			for (int i = Buffer.Count - 1; i >= 0; i--)
			{
				if (int.Parse(Buffer[i].Split()[0]) < steps &&
					(steps != 1 || int.Parse(Buffer[i].Split()[0]) != 0))
				{
					break;
				}

				if (reset)
				{
					// A reset cancels a plain placement of the same order Name at the same
					// position, e.g. "3 TurnLeft 2 5", instead of adding a Reset entry.
					if (Buffer[i] == Buffer[i].Split()[0] + " " + order.Name + " " + order.CurrentPosition.X + " " + order.CurrentPosition.Y)
					{
						Buffer.RemoveAt(i);
						found = true;
						break;
					}
				}
			}

			if (!found)
			{
				// Resets get the Reset suffix only when no placement was cancelled.
				Buffer.Add(steps + " " + order.Name + " " + order.CurrentPosition.X + " " + order.CurrentPosition.Y + (reset ? " Reset" : ""));
			}

			// Re-sorting keeps the tail scan valid: ascending step, Reset entries first within a
			// step, then ordinal text for a fixed order.
			Buffer.Sort((lhs, rhs) =>
				{
					int result = int.Parse(lhs.Split()[0]).CompareTo(int.Parse(rhs.Split()[0]));
					if (result == 0)
					{
						if (lhs.EndsWith(" Reset") && !rhs.EndsWith(" Reset"))
						{
							result = -1;
						}

						if (rhs.EndsWith(" Reset") && !lhs.EndsWith(" Reset"))
						{
							result = 1;
						}
					}

					if (result == 0)
					{
						result = String.CompareOrdinal(lhs, rhs);
					}

					return result;
				}
			);
		}

		public static void Clear(int steps)
		{
			// StateBuffer is cleared from the same step so both histories stay aligned.
			StateBuffer.Instance.Clear(steps);

			for (int i = 0; i < Buffer.Count; i++)
			{
				if (int.Parse(Buffer[i].Split()[0]) >= steps)
				{
					// Stepping i back avoids skipping the shifted entry; Clear(0) empties the log.
					Buffer.RemoveAt(i);
					i--;
				}
			}
		}

		public static void Save(Stream stream, int steps)
		{
			// Disposing the writer also closes the caller's stream.
			using (StreamWriter writer = new StreamWriter(stream))
			{
				writer.WriteLine(steps);

				foreach (string order in Buffer)
				{
					writer.WriteLine(order);
				}
			}
		}

		public static int Load(Stream stream)
		{
			Clear(0);

			int steps = 0;

			using (StreamReader reader = new StreamReader(stream) )
			{
				string line = null;
				while ((line = reader.ReadLine()) != null)
				{
					Buffer.Add(line);
				}
			}

			// The first line is Save's step count; an empty stream yields 0.
			if (Buffer.Count > 0)
			{
				steps = int.Parse(Buffer[0]);
				Buffer.RemoveAt(0);
			}

			return steps;
		}
	}
}
