/*
 * Holds an ordered list of child pages and keeps each child's Index and ParentNode in step with
 * its position, so a page can find its parent and siblings. Insert, RemoveAt, Remove, Add, Clear
 * and the indexer setter update those back-references, and the members that change positions shift
 * the Index of the children after the change point. Reads and enumeration pass straight to the
 * inner list.
 */
using System.Collections;
using System.Collections.Generic;

namespace WikiHelpBuilder
{
    public class DocumentNode : IList<DocumentPage>
    {
        private List<DocumentPage> m_children = new List<DocumentPage>();

        #region IList<DocumentPage> メンバ

        public int IndexOf(DocumentPage item)
        {
            return m_children.IndexOf(item);
        }

        /// <summary>
        /// Inserting at 1 into [A, B, C] sets the new page's Index to 1 and renumbers B and C to 2
        /// and 3.
        /// </summary>
        public void Insert(int index, DocumentPage item)
        {
            m_children.Insert(index, item);

            item.Index = index;
            item.ParentNode = this;

            for (var i = index + 1; i < Count; i++)
            {
                this[i].Index += 1;
            }
        }

        /// <summary>
        /// Later children are renumbered before the removal, while they still sit at their old
        /// positions.
        /// </summary>
        public void RemoveAt(int index)
        {
            for (var i = index + 1; i < Count; i++)
            {
                this[i].Index -= 1;
            }

            this[index].Index = DocumentPage.INDEX_NO_PARENT;
            this[index].ParentNode = null;
            m_children.RemoveAt(index);
        }

        /// <summary>
        /// The setter detaches the replaced page and gives the new one this position and parent,
        /// as Insert and RemoveAt do.
        /// </summary>
        public DocumentPage this[int index]
        {
            get
            {
                return m_children[index];
            }
            set
            {
                m_children[index].Index = DocumentPage.INDEX_NO_PARENT;
                m_children[index].ParentNode = null;
                m_children[index] = value;
                value.Index = index;
                value.ParentNode = this;
            }
        }

        #endregion

        #region ICollection<DocumentPage> メンバ

        /// <summary>
        /// The new page's Index is the count before adding, which is its position at the end.
        /// </summary>
        public void Add(DocumentPage item)
        {
            item.Index = Count;
            item.ParentNode = this;
            m_children.Add(item);
        }

        public virtual void Clear()
        {
            foreach (var page in this)
            {
                page.Index = DocumentPage.INDEX_NO_PARENT;
                page.ParentNode = null;
            }
            m_children.Clear();
        }

        public bool Contains(DocumentPage item)
        {
            return m_children.Contains(item);
        }

        public void CopyTo(DocumentPage[] array, int arrayIndex)
        {
            m_children.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return m_children.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Relies on item.Index being the item's current position to renumber the pages after it.
        /// </summary>
        public bool Remove(DocumentPage item)
        {
            for (var i = item.Index + 1; i < Count; i++)
            {
                this[i].Index -= 1;
            }

            item.Index = DocumentPage.INDEX_NO_PARENT;
            item.ParentNode = null;

            return m_children.Remove(item);
        }

        #endregion

        #region IEnumerable<DocumentPage> メンバ

        public IEnumerator<DocumentPage> GetEnumerator()
        {
            return m_children.GetEnumerator();
        }

        #endregion

        #region IEnumerable メンバ

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_children.GetEnumerator();
        }

        #endregion
    }
}
