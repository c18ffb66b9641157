/*
 * A page in the help tree: titled wiki text that is itself a DocumentNode holding child pages, and
 * that knows its parent and position through ParentNode and Index. PreviousPage and NextPage walk
 * the tree in pre-order. AbsolutePath and GetPage convert between pages and backslash-separated
 * title paths. Convert fills the document's HTML template for this page using a wiki converter and
 * a file-name converter.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WikiHelpBuilder
{
    public class DocumentPage : DocumentNode
    {
        /// <summary>
        /// Index of a page that is in no node. The constructor sets it, and so does every detaching
        /// member of DocumentNode.
        /// </summary>
        public const int INDEX_NO_PARENT = -1;

        public string Title { get; set; }

        public string Text { get; set; }

        public DocumentNode ParentNode { get; set; }

        /// <summary>
        /// Null when the parent is not a page, such as the document root, or when there is no
        /// parent.
        /// </summary>
        public DocumentPage ParentPage { get { return ParentNode as DocumentPage; } }

        /// <summary>
        /// Steps backward, the inverse of NextPage: the previous sibling's last descendant, or the
        /// parent page when this is the first child.
        /// </summary>
        public DocumentPage PreviousPage
        {
            get
            {
                if (ParentNode == null)
                {
                    return null;
                }

                if (Index > 0)
                {
                    // Descends along last children, so the previous page in reading order is the
                    // deepest last descendant of the previous sibling.
                    var page = ParentNode[Index - 1];
                    while (page.Count > 0)
                    {
                        page = page[page.Count - 1];
                    }
                    return page;
                }
                
                return ParentPage;
            }
        }

        /// <summary>
        /// Pre-order step: the first child, then the next sibling, then the next sibling of the
        /// nearest ancestor that has one; null after the last page.
        /// </summary>
        public DocumentPage NextPage
        {
            get
            {
                if (ParentNode == null)
                {
                    return null;
                }

                if (Count > 0)
                {
                    return this[0];
                }

                // Climbs until some ancestor has a later sibling. After the last top-level page
                // the loop ends and null is returned.
                for (var page = this; page != null && page.ParentNode != null; page = page.ParentPage)
                {
                    if (page.Index < page.ParentNode.Count - 1)
                    {
                        return page.ParentNode[page.Index + 1];
                    }
                }

                return null;
            }
        }

        public int Index { get; set; }

        /// <summary>
        /// Titles from the top-level ancestor down, joined by backslashes, for example
        /// "Guide\Install\Setup". The document root adds no segment.
        /// </summary>
        public string AbsolutePath
        {
            get
            {
                var absolutePath = Title;
                for (var page = ParentPage; page != null; page = page.ParentPage)
                {
                    absolutePath = page.Title + @"\" + absolutePath;
                }
                return absolutePath;
            }
        }

        public DocumentPage()
        {
            Index = INDEX_NO_PARENT;
        }

        /// <summary>
        /// Resolves a path the way ConvertTitle does, starting from this page, but throws when a
        /// segment has no match. An empty segment sets current to null, which stands for the
        /// document root, so "\A" looks A up among the top-level pages. A path that ends at the
        /// root returns null.
        /// </summary>
        public DocumentPage GetPage(Document document, string path)
        {
            var current = this;
            foreach (var title in path.Split('\\'))
            {
                if (String.IsNullOrEmpty(title))
                {
                    current = null;
                }
                else if (title == ".")
                {
                    // Nothing to do.
                }
                else if (title == "..")
                {
                    if (current == null)
                    {
                        throw new ArgumentException("該当するパスがありません。");
                    }
                    // From a top-level page the parent is not a page, so current becomes null, the
                    // root.
                    current = current.ParentPage;
                }
                else
                {
                    var find = false;

                    foreach (var subPage in (DocumentNode)current ?? document)
                    {
                        if (subPage.Title == title)
                        {
                            find = true;
                            current = subPage;
                            break;
                        }
                    }
                    if (!find)
                    {
                        throw new ArgumentException("該当するパスがありません。");
                    }
                }
            }
            return current;
        }

        public string Convert(Document document, IWikiConverter converter, IHtmlFileNameConverter htmlFileNameConverter)
        {
            var html = document.Template;
            // The body is substituted first, so placeholders inside the converted body are
            // replaced by the later steps as well. A null converter gives an empty body.
            html = html.Replace("$(body)",
                converter == null ? "" : converter.Convert(document, this, htmlFileNameConverter));
            html = html.Replace("$(title)", System.Web.HttpUtility.HtmlEncode(Title));
            // Ancestors are listed root first as links, followed by this page's own title
            // unlinked; titles are HTML-encoded.
            if (html.Contains("$(breadcrumb)"))
            {
                var parentPages = new List<DocumentPage>();
                for (var page = ParentPage; page != null; page = page.ParentPage)
                {
                    parentPages.Insert(0, page);
                }
                var builder = new StringBuilder();
                foreach (var parentPage in parentPages)
                {
                    // Links use the converter's file name, or the raw absolute path when there is
                    // no converter.
                    builder.AppendFormat("<a href=\"{0}\">{1}</a> &gt; ",
                        htmlFileNameConverter == null
                        ? parentPage.AbsolutePath
                        : htmlFileNameConverter.GetFileName(parentPage),
                        System.Web.HttpUtility.HtmlEncode(parentPage.Title));
                }
                builder.Append(System.Web.HttpUtility.HtmlEncode(Title));
                html = html.Replace("$(breadcrumb)", builder.ToString());
            }
            return html;
        }
    }
}
