/*
 * Checks the list's links and Count through adds, removes and a clear, including that removing a
 * node no longer in the list, or the first of an empty one, changes nothing, and that one list can
 * be enumerated inside an enumeration of itself.
 */
using System.Collections.Generic;
using Xunit;

namespace Game
{
	public class LinkedListTests
	{
		[Fact]
		public void AddRemoveAndEnumerateKeepOrderAndCount()
		{
			var list = new LinkedList<int>();
			var a = list.AddLast(1);
			var b = list.AddLast(2);
			var c = list.AddLast(3);
			list.Remove(b);
			Assert.Equal(2, list.Count);
			Assert.Same(a, list.First);
			Assert.Same(c, list.Last);
			Assert.Same(c, a.Next);
			var seen = new List<int>();
			foreach (int i in list) seen.Add(i);
			Assert.Equal(new[] { 1, 3 }, seen);

			list.Remove(b); // a node no longer in the list changes nothing
			Assert.Equal(2, list.Count);
			list.RemoveFirst();
			list.RemoveFirst();
			Assert.Equal(0, list.Count);
			Assert.Null(list.First);
			Assert.Null(list.Last);
			// RemoveFirst on an empty list must keep Count at 0.
			list.RemoveFirst();
			Assert.Equal(0, list.Count);

			var d = list.AddLast(4);
			list.AddLast(5);
			var pairs = new List<string>(); // loops over the list nest
			foreach (int i in list)
				foreach (int j in list)
					pairs.Add(i + "" + j);
			Assert.Equal(new[] { "44", "45", "54", "55" }, pairs);
			list.Clear();
			list.AddLast(6);
			list.Remove(d); // a node of before the clear changes nothing
			Assert.Equal(1, list.Count);
			Assert.Equal(6, list.First.Value);
		}
	}
}
