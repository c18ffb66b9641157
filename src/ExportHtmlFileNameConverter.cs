/*
 * Gives every page in the document an HTML file name from its position in the tree. Top-level
 * pages become 1.html, 2.html and so on, and the second child of page 1 becomes 1_2.html.
 */
using System.Collections.Generic;

namespace WikiHelpBuilder
{
	class ExportHtmlFileNameConverter : IHtmlFileNameConverter
	{
		private Dictionary<DocumentPage, string> m_pageMap = new Dictionary<DocumentPage, string>();

		public  void    Initialize(Document document)
		{
			m_pageMap.Clear();
			int index = 0;
			foreach (DocumentPage page in document)
			{
				InitializeSub(page, null, null, ++index);
			}
		}

		private void    InitializeSub(DocumentPage page, string parentTitle, string parentFileName, int index)
		{
			string title    = parentTitle    == null ? page.Title : parentTitle   + "\\" + page.Title;
			string fileName = parentFileName == null ? index.ToString() : parentFileName + "_" + index.ToString();
			
			m_pageMap.Add(page, fileName + ".html");

			index = 0;
			foreach (DocumentPage child in page)
			{
				InitializeSub(child, title, fileName, ++index);
			}
		}
		
		/// <summary>
		/// Throws for any page that was not present at the last Initialize, so Initialize must run
		/// after the page tree is final.
		/// </summary>
		public  string  GetFileName(DocumentPage page)
		{
			return m_pageMap[page];
		}
	}
}
