/*
 * Each test gets a fresh Document of two top pages, A with child A1 and B, plus one attached
 * binary, and its own temp folder that Dispose deletes. The tests round-trip the document through
 * SaveXML and LoadXML and export it to HTML. They check the help project and contents files
 * written for a CHM and run a stub compiler. Exports name pages by position: the first top page is
 * 1.html, its first child 1_1.html, the second top page 2.html.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace WikiHelpBuilder.Tests
{
    public class DocumentTests : IDisposable
    {
        private static readonly IWikiConverter Converter = new WikiConverterManager().WikiConverters["デフォルト"];

        /// <summary>
        /// A GUID in the name keeps each test's folder apart from any other run.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "WikiHelpBuilderTests" + Guid.NewGuid().ToString("N"));
        private readonly Document m_document = new Document("utf-8");

        public DocumentTests()
        {
            Directory.CreateDirectory(m_folder);
            var a = new DocumentPage { Title = "A", Text = "[[A1]] [[..\\B]]" };
            a.Add(new DocumentPage { Title = "A1", Text = "[[..]]" });
            m_document.Add(a);
            m_document.Add(new DocumentPage { Title = "B", Text = "&ref(x.bin)" });
            // The bytes include 255 to show binary content survives saving and exporting.
            m_document.AttachedDataCollection.Add(new AttachedData("x.bin") { Content = new byte[] { 0, 1, 255 } });
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(m_folder, name);
        }

        [Fact]
        public void SaveThenLoadGivesTheDocumentBack()
        {
            m_document.Template = "<b>$(body)</b>";
            m_document.StyleSheet = "p { }";
            m_document.SaveXML(PathOf("doc.xml"));

            var loaded = new Document("utf-8");
            // This page is not in the saved file, so only A and B after loading shows that LoadXML
            // replaces existing pages rather than adding to them.
            loaded.Add(new DocumentPage { Title = "old", Text = "" });
            loaded.LoadXML(PathOf("doc.xml"));

            Assert.Equal("<b>$(body)</b>", loaded.Template);
            Assert.Equal("p { }", loaded.StyleSheet);
            Assert.Equal(new[] { "A", "B" }, loaded.Select(page => page.Title));
            Assert.Equal("[[..]]", loaded[0][0].Text);
            Assert.Same(loaded[0], loaded[0][0].ParentNode);
            Assert.Equal(new byte[] { 0, 1, 255 }, loaded.AttachedDataCollection["x.bin"].Content);
        }

        [Fact]
        public void ExportHtmlWritesLinkedPagesAndAttachedData()
        {
            m_document.ExportHTML(m_folder, Converter);

            var a = File.ReadAllText(PathOf("1.html"));
            // Links resolve to the exported file names, e.g. [[..\B]] from A gives 2.html, while
            // its text stays "..\B".
            Assert.Contains("<a href=\"1_1.html\">A1</a> <a href=\"2.html\">..\\B</a>", a);
            Assert.Contains("<a href=\"1.html\">..</a>", File.ReadAllText(PathOf("1_1.html")));
            Assert.Contains("<img src=\"x.bin\" />", File.ReadAllText(PathOf("2.html")));
            Assert.Equal(new byte[] { 0, 1, 255 }, File.ReadAllBytes(PathOf("x.bin")));
            // Without the CHM flag no help project file is written.
            Assert.False(File.Exists(PathOf("tmp.hhp")));
        }

        [Fact]
        public void ExportHtmlRefusesNamesOutsideTheFolder()
        {
            var inside = PathOf("inside");
            Directory.CreateDirectory(inside);
            m_document.AttachedDataCollection.Add(new AttachedData("../escaped.bin"));

            // Assert.Throws needs the exact type Exception here. The check after it confirms
            // nothing was written one level up.
            Assert.Throws<Exception>(() => m_document.ExportHTML(inside, Converter));
            Assert.False(File.Exists(PathOf("escaped.bin")));
        }

        [Fact]
        public void HelpProjectHoldsOptionsLanguageAndFiles()
        {
            m_document.CHMLanguage = "0x411 Japanese";
            m_document.ExportHTML(m_folder, Converter, true, "help.chm", new Dictionary<string, string> { { "Title", "Help" } });

            var hhp = File.ReadAllLines(PathOf("tmp.hhp")).ToList();
            var files = hhp.IndexOf("[FILES]");
            // Options, the language and the compiled file name must come before the [FILES]
            // section.
            Assert.InRange(hhp.IndexOf("Compiled file=help.chm"), 1, files);
            Assert.InRange(hhp.IndexOf("Language=0x411 Japanese"), 1, files);
            Assert.InRange(hhp.IndexOf("Title=Help"), 1, files);
            // Files follow [FILES] in document order, and [INFOTYPES] comes right after them.
            Assert.Equal(new[] { "1.html", "1_1.html", "2.html", "[INFOTYPES]" }, hhp.Skip(files + 1));
            Assert.Contains("<param name=\"Local\" value=\"1_1.html\">", File.ReadAllText(PathOf("tmp.hhc")));
        }

        [Fact]
        public void ExportChmRunsTheCompiler()
        {
            // The stub compiler sits five folders above the test binaries' base directory.
            var hhc = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/hhc"));
            var lines = new List<string>();
            // Output lines are locked into the list in case the callback runs on another thread. A
            // null Data is skipped.
            m_document.ExportCHM(PathOf("help.chm"), Converter, hhc, new Dictionary<string, string>(),
                (sender, e) => { if (e.Data != null) { lock (lines) { lines.Add(e.Data); } } });

            Assert.Contains("/1_1.html", Encoding.ASCII.GetString(File.ReadAllBytes(PathOf("help.chm"))));
            Assert.NotEmpty(lines);

            // A program that exits with 0 but writes no help file still makes ExportCHM throw,
            // with 0 in the message.
            var e2 = Assert.Throws<Exception>(() => m_document.ExportCHM(PathOf("none.chm"), Converter, "/bin/true", new Dictionary<string, string>(), null));
            Assert.Contains("終了コード: 0", e2.Message);
        }

        [Fact]
        public void AttachedDataIsOneItemANameInNameOrder()
        {
            var collection = new AttachedDataCollection();
            collection.Add(new AttachedData("b"));
            collection.Add(new AttachedData("a"));

            // Adding a second item with an existing name throws, and enumeration comes back sorted
            // by name, not by insertion.
            Assert.Throws<Exception>(() => collection.Add(new AttachedData("a")));
            Assert.Equal(new[] { "a", "b" }, collection.Select(data => data.Name));
        }
    }
}
