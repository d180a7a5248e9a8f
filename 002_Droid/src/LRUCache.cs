using System;
using System.Collections.Generic;
using com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// Keeps entries in a linked list ordered from most to least recently used, with a dictionary
	/// from key to node for direct lookup. Once Count exceeds capacity, the tail entry is evicted
	/// and its value is recycled (Bitmap) or disposed (IDisposable).
	/// </summary>
	public class LRUCache<TKey, TValue>
	{
		/// <summary>
		/// The capacity.
		/// </summary>
		private int capacity;

		/// <summary>
		/// The list.
		/// </summary>
		private LinkedList<ListValueEntry<TKey, TValue>> list;

		private Dictionary<TKey, LinkedListNode<ListValueEntry<TKey, TValue>>> lookup;

		/// <summary>
		/// A detached spare node that the next Put fills and inserts. After an eviction, the
		/// evicted node becomes the spare instead of a new one being allocated.
		/// </summary>
		private LinkedListNode<ListValueEntry<TKey, TValue>> openNode;

		/// <summary>
		/// Initializes a new instance of the <see cref="LRUCache{TKey, TValue}"/> class.
		/// </summary>
		/// <param name="capacity">Capacity.</param>
		public LRUCache(int capacity)
		{
			this.capacity = capacity;
			this.list = new LinkedList<ListValueEntry<TKey, TValue>>();

			// Put adds the new node before evicting, so the dictionary briefly holds capacity + 1
			// entries.
			this.lookup = new Dictionary<TKey, LinkedListNode<ListValueEntry<TKey, TValue>>>(capacity + 1);
			this.openNode = new LinkedListNode<ListValueEntry<TKey, TValue>>(new ListValueEntry<TKey, TValue>(default(TKey), default(TValue)));
		}

		public void ClearCache()
		{
			this.list.Clear();
			this.lookup.Clear();
			this.openNode = new LinkedListNode<ListValueEntry<TKey, TValue>>(new ListValueEntry<TKey, TValue>(default(TKey), default(TValue)));
		}

		/// <summary>
		/// Put the the specified key and value.
		/// </summary>
		/// <param name="key">Key.</param>
		/// <param name="value">Value.</param>
		public void Put(TKey key, TValue value)
		{
			// Get also moves an existing key to the front. A key that is already cached keeps its
			// stored value, and this call only refreshes its recency.
			if (Get(key) == null)
			{
				this.openNode.Value.ItemKey = key;
				this.openNode.Value.ItemValue = value;

				this.list.AddFirst(this.openNode);
				// Dictionary.Add throws on a duplicate key, so this runs only after the lookup
				// above missed.
				this.lookup.Add(key, this.openNode);

				// If the list is too big...
				if (list.Count > capacity)
				{
					// We know that the last value is always the one to
					// be removed. This makes the operation go faster.
					this.openNode = list.Last;
					// The tail node is detached but keeps its old key and value until the next Put
					// overwrites them. That is why lookup removal and ClearValue below can still
					// read them.
					list.RemoveLast();

					this.lookup.Remove(this.openNode.Value.ItemKey);
					this.ClearValue(this.openNode.Value.ItemValue, this.openNode.Value.ItemKey);

					Utilities.WriteLine("Memory cache clear has now {0} elements in memory", list.Count);
				}
				else
				{
					// This will create a new node each time
					// so we reserve some time to garbage collect them.
					this.openNode = new LinkedListNode<ListValueEntry<TKey, TValue>>(new ListValueEntry<TKey, TValue>(default(TKey), default(TValue)));

					Utilities.WriteLine("Memory cache extend has now {0} elements in memory", list.Count);
				}
			}
		}

		public void InvalidateEntry(TKey key)
		{
			if (key == null)
				return;

			foreach (ListValueEntry<TKey, TValue> ve in this.list)
			{
				// Keys match by their ToString output, so two distinct keys with the same string
				// form count as one.
				if (ve.ItemKey.ToString() == key.ToString())
				{
					// recycle the last value (since we know that this one is not in use)
					this.openNode.Value = ve;

					list.Remove(ve);
					this.lookup.Remove(this.openNode.Value.ItemKey);
					this.ClearValue(this.openNode.Value.ItemValue, key);

					Utilities.WriteLine("Memory cache clear has now {0} elements in memory", list.Count);

					// Leaving the loop right after Remove means the enumerator never advances over
					// a modified list, which would throw InvalidOperationException.
					break;
				}
			}
		}

		/// <summary>
		/// Clears the value.
		/// </summary>
		/// <param name="value">Value.</param>
		private void ClearValue(TValue value, TKey key)
		{
			var _bitmap = (value as Android.Graphics.Bitmap);
			if (_bitmap != null)
			{
				Utilities.WriteLine("Recycle Bitmap {0} - {1}", key, _bitmap.ToString());
				_bitmap.Recycle();
			}
			else
			{
				// This reads the spare node, not the value parameter. Both callers point openNode
				// at the entry being cleared before calling, and that order must be kept.
				var item = openNode.Value.ItemValue as IDisposable;

				if (item != null)
					item.Dispose();
			}
		}

		/// <summary>
		/// Gets the specified key.
		/// </summary>
		/// <returns>The get.</returns>
		/// <param name="key">Key.</param>
		public TValue Get(TKey key)
		{
			LinkedListNode<ListValueEntry<TKey, TValue>> node = null;
			if (!this.lookup.TryGetValue(key, out node))
				return default(TValue);

			// A hit moves to the front. A miss returns default and leaves the order unchanged.
			this.list.Remove(node);
			this.list.AddFirst(node);

			return node.Value.ItemValue;
		}

		/// <summary>
		/// List value entry.
		/// </summary>
		private class ListValueEntry<K, V> where K : TKey where V : TValue
		{
			/// <summary>
			/// The fields are mutable so a recycled node can be refilled in place.
			/// </summary>
			internal V ItemValue;
			internal K ItemKey;

			internal ListValueEntry(K key, V value)
			{
				this.ItemKey = key;
				this.ItemValue = value;
			}
		}
	}
}
