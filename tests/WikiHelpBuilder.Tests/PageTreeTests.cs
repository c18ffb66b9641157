/*
 * Builds small page trees and checks the bookkeeping every edit must keep: each child's Index
 * equals its position and its ParentNode is its container. A removed or replaced page is left with
 * INDEX_NO_PARENT and no parent. The tests also resolve backslash paths between pages and walk
 * NextPage and PreviousPage through the whole document.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace WikiHelpBuilder.Tests
{
    public class PageTreeTests
    {
        private static DocumentPage Page(string title, params DocumentPage[] children)
        {
            var page = new DocumentPage { Title = title, Text = "" };
            foreach (var child in children)
            {
                page.Add(child);
            }
            return page;
        }

        /// <summary>
        /// Checks every child, so any edit that shifts positions must renumber all siblings after
        /// it.
        /// </summary>
        private static void AssertPlaces(DocumentNode node)
        {
            for (var i = 0; i < node.Count; i++)
            {
                Assert.Equal(i, node[i].Index);
                Assert.Same(node, node[i].ParentNode);
            }
        }

        private static void AssertDetached(DocumentPage page)
        {
            Assert.Equal(DocumentPage.INDEX_NO_PARENT, page.Index);
            Assert.Null(page.ParentNode);
        }

        [Fact]
        public void EditsKeepIndexAndParentInStep()
        {
            DocumentPage a = Page("a"), b = Page("b"), c = Page("c"), x = Page("x"), y = Page("y");
            var node = Page("node", a, c);
            node.Insert(1, b);
            Assert.Equal(new[] { a, b, c }, node);
            AssertPlaces(node);

            node.RemoveAt(0);
            AssertDetached(a);
            AssertPlaces(node);

            Assert.True(node.Remove(b));
            AssertDetached(b);
            Assert.Equal(new[] { c }, node);
            AssertPlaces(node);

            node.Add(x);
            // Setting a slot replaces c with y, detaching c while x keeps index 1.
            node[0] = y;
            AssertDetached(c);
            Assert.Equal(new[] { y, x }, node);
            AssertPlaces(node);

            node.Clear();
            AssertDetached(x);
            AssertDetached(y);
            Assert.Empty(node);
        }

        [Fact]
        public void PathsFindPages()
        {
            var document = new Document("utf-8");
            var a1 = Page("A1");
            var a = Page("A", a1, Page("A2"));
            var c = Page("C");
            document.Add(a);
            document.Add(c);

            Assert.Equal(@"A\A1", a1.AbsolutePath);
            Assert.Same(a1, a.GetPage(document, "A1"));
            Assert.Same(c, a1.GetPage(document, @"..\..\C"));
            // A leading backslash starts at the document root and "." stays in place, so \A\.\A1
            // reaches A1 from C.
            Assert.Same(a1, c.GetPage(document, @"\A\.\A1"));
            // A bare name is searched only among the starting page's children, so C is not found
            // from A.
            Assert.Throws<ArgumentException>(() => a.GetPage(document, "C"));
            // From a top page, ".." reaches the document and a second ".." has no further parent.
            Assert.Throws<ArgumentException>(() => a.GetPage(document, @"..\.."));
        }

        [Fact]
        public void NextAndPreviousWalkDocumentOrder()
        {
            var document = new Document("utf-8");
            document.Add(Page("A", Page("A1"), Page("A2")));
            document.Add(Page("C", Page("C1")));

            var forward = new List<string>();
            // The count limit ends the loop even if the chain were to cycle. The walk is
            // depth-first, each page before its children.
            for (var page = document[0]; page != null && forward.Count < 10; page = page.NextPage)
            {
                forward.Add(page.Title);
            }
            Assert.Equal(new[] { "A", "A1", "A2", "C", "C1" }, forward);

            var backward = new List<string>();
            for (var page = document[1][0]; page != null && backward.Count < 10; page = page.PreviousPage)
            {
                backward.Add(page.Title);
            }
            Assert.Equal(new[] { "C1", "C", "A2", "A1", "A" }, backward);

            // The child of a parent that has no parent of its own has no page after it.
            Assert.Null(Page("detached", Page("child"))[0].NextPage);
        }
    }
}
