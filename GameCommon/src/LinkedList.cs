/*
 * Declares a class attribute that stores a Type, and a doubly linked list that appends at the end,
 * removes given nodes and enumerates values non-generically. Node links have private setters, so
 * the list changes them only through the static SetNext and SetPrevious delegates, which the node
 * type's static constructor assigns. Enumeration reuses one boxed Enumerator bound to the list at
 * construction and hands out a copy per loop.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace System
{
	[AttributeUsage(AttributeTargets.Class)]
	public class SerializationAttributeAttribute : Attribute
	{
		public readonly Type SerializationAttribute;

		public SerializationAttributeAttribute (Type serializationAttribute)
		{
			SerializationAttribute = serializationAttribute;
		}
	}
}

namespace Game
{
	public class LinkedList<T> : IEnumerable
	{
		public class LinkedListNode<T2>
		{
			public readonly T2 Value = default(T2);

			private LinkedListNode<T2> _next;
			public LinkedListNode<T2> Next { get { return _next; } private set { _next = value; } }

			private LinkedListNode<T2> _previous;
			public LinkedListNode<T2> Previous { get { return _previous; } private set { _previous = value; } }

		
			public LinkedListNode( T2 value )
			{
				Value = value;
			}

			static LinkedListNode()
			{
				SetNext = (node, next) => { if (node != null) node.Next = next; };
				SetPrevious = (node, previous) => { if (node != null) node.Previous = previous; };
			}
		}


		public int Count { get { return _count; } private set { _count = value; } }

		private int _count = 0;

		public LinkedListNode<T> First { get { return _first; } private set { _first = value; } }
		public LinkedListNode<T> Last { get { return _last; } private set { _last = value; } }
		LinkedListNode<T> _first = null;
		LinkedListNode<T> _last = null;

		readonly IEnumerator enumerator = new LinkedList<T>.Enumerator();

		public struct Enumerator: IEnumerator
		{
			private LinkedList<T> List;
			
			public object Current
			{
				get
				{
					return _current.Value;
				}
			}

			private bool reset;
			private LinkedListNode<T> _current;

			public bool MoveNext()
			{
				if (List != null)
				{
					if (reset)
					{
						_current = List.First;
					}
					else
					{
						// Removing the node a loop is on clears its Next, so the loop then ends.
						_current = _current.Next;
					}
					
					reset = false;
				}

				return _current != null;
			}

			public void Reset()
			{
				if (List == null && enumeratorParent != null)
				{
					List = enumeratorParent;
				}
				reset = true;
			}
		}

		public LinkedList()
		{
			// Reset binds the boxed enumerator to whatever list enumeratorParent holds, but only
			// while its List is still null, so the list passes through this static field for that
			// one call and is cleared afterwards.
			enumeratorParent = this;
			enumerator.Reset();
			enumeratorParent = null;
		}

		static LinkedList<T> enumeratorParent = null;

		public IEnumerator GetEnumerator()
		{
			enumerator.Reset();
			return (Enumerator)enumerator; // a copy of its own for each loop, so that loops over the list may nest
		}

		static Action<LinkedListNode<T>, LinkedListNode<T>> SetNext;
		static Action<LinkedListNode<T>, LinkedListNode<T>> SetPrevious;

		public LinkedListNode<T> AddLast( T value )
		{
			Count += 1;

			// The node has to be created before the delegates are called, since creating it runs
			// the node's static constructor that assigns them; on an empty list SetNext(null,
			// node) does nothing.
			var node = new LinkedListNode<T>(value);
			SetPrevious(node, Last);
			SetNext(Last, node);

			Last = node;

			if (First == null)
			{
				First = node;
			}
			return Last;
		}

		public void Remove(LinkedListNode<T> node)
		{
			if (node != null && Count > 0)
			{
				// A node with no links counts as being in the list only when it is the sole First
				// node, so removing the same node twice lowers Count once: for a list holding only
				// a, Remove(a) empties it and a second Remove(a) finds Count 0.
				if (node.Next != null || node.Previous != null || (Count == 1 && node == First))
				{
					Count -= 1;

					if (node == First)
					{
						First = node.Next;
					}

					if (node == Last)
					{
						Last = node.Previous;
					}

					SetNext(node.Previous, node.Next);
					SetPrevious(node.Next, node.Previous);

					SetNext(node, null);
					SetPrevious(node, null);
				}
			}
		}

		public void RemoveFirst()
		{
			Remove(First);
		}

		public void Clear()
		{
			while (First != null)
				RemoveFirst(); // unlinks each node, so that a node of before the clear is no longer taken for one of the list
			First = Last = null;
			Count = 0;
		}
	}
}
