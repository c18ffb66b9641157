/*
 * Stores attachments in a sorted map keyed by name, so lookups, membership and removal all go by
 * name and enumeration runs in name order. Adding a second item with a name already present is
 * refused; the first item is not replaced.
 */
using System;
using System.Collections.Generic;

namespace WikiHelpBuilder
{
	public class AttachedDataCollection : ICollection<AttachedData>
	{
		private SortedDictionary<string, AttachedData> m_map = new SortedDictionary<string, AttachedData>();
		
		public  bool    ContainsName(string name)
		{
			return m_map.ContainsKey(name);
		}

		public  AttachedData  this[string name]
		{
			get{return m_map[name];}
		}

		#region ICollection<AttachedData> メンバ

		public void Add(AttachedData item)
		{
			// The duplicate check goes by name only, so a different object with the same name is
			// refused too.
			if (Contains(item))
			{
				throw new Exception("同名のデータが存在します。");
			}

			m_map[item.Name] = item;
		}

		public void Clear()
		{
			m_map.Clear();
		}

		public bool Contains(AttachedData item)
		{
			return m_map.ContainsKey(item.Name);
		}

		public void CopyTo(AttachedData[] array, int arrayIndex)
		{
			foreach (AttachedData attachedData in m_map.Values)
			{
				array[arrayIndex++] = attachedData;
			}
		}

		public int Count
		{
			get { return m_map.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		/// <summary>
		/// Removes whatever entry has this item's name, even when that entry is a different object.
		/// </summary>
		public bool Remove(AttachedData item)
		{
			return m_map.Remove(item.Name);
		}

		#endregion

		#region IEnumerable<AttachedData> メンバ

		public IEnumerator<AttachedData> GetEnumerator()
		{
			// SortedDictionaryのValuesは値の順ではなくキーの順にならんでいるようだ。

			return m_map.Values.GetEnumerator();
		}

		#endregion

		#region IEnumerable メンバ

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return m_map.Values.GetEnumerator();
		}
		#endregion
	}
}
