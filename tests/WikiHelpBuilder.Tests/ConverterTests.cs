/*
 * Each test converts text through the manager's default converter against a fixed page tree: A
 * holds A1 (which holds A1a) and A2, with C beside A. The Convert helper puts the markup into A
 * and returns its HTML with CRLF folded to LF, so expected strings hold on any newline form.
 * Theories cover plain markup, built-in functions and failures, whose LineCount gives the 1-based
 * source line. The last test checks which converters and functions the manager finds, and that a
 * function bound to one converter type is refused by another.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace WikiHelpBuilder.Tests
{
    public class ConverterTests
    {
        private static readonly IWikiConverter Converter = new WikiConverterManager().WikiConverters["デフォルト"];

        private readonly Document m_document = new Document("utf-8");
        private readonly DocumentPage m_a = new DocumentPage { Title = "A", Text = "" };
        private readonly DocumentPage m_a1 = new DocumentPage { Title = "A1", Text = "*Intro\n**Detail\n" };

        public ConverterTests()
        {
            m_a.Add(m_a1);
            m_a.Add(new DocumentPage { Title = "A2", Text = "" });
            m_a1.Add(new DocumentPage { Title = "A1a", Text = "" });
            m_document.Add(m_a);
            m_document.Add(new DocumentPage { Title = "C", Text = "" });
        }

        private string Convert(string text, IHtmlFileNameConverter htmlFileNameConverter = null)
        {
            // A is reused by every case, so each call overwrites the previous text before
            // converting.
            m_a.Text = text;
            return Converter.Convert(m_document, m_a, htmlFileNameConverter).Replace("\r\n", "\n");
        }

        [Fact]
        public void PageFillsTemplate()
        {
            // $(title), $(breadcrumb) and $(body) are filled from A1. With no file name converter,
            // the parent link's href is the bare title A, followed by " &gt; A1".
            m_document.Template = "<title>$(title)</title>$(breadcrumb)|$(body)";
            m_a1.Text = "x";
            Assert.Equal("<title>A1</title><a href=\"A\">A</a> &gt; A1|<p>\nx</p>\n",
                m_a1.Convert(m_document, Converter, null).Replace("\r\n", "\n"));
        }

        [Theory]
        [InlineData("*Head\n**Sub", "<h1><a name=\"Head\">Head</a></h1>\n<h2><a name=\"Sub\">Sub</a></h2>\n")]
        [InlineData("a\nb\n\nc", "<p>\na<br />\nb</p>\n\n<p>\nc</p>\n")]
        [InlineData("a\r\nb\r\n\r\nc", "<p>\na<br />\nb</p>\n\n<p>\nc</p>\n")]
        [InlineData("+one\n+-two\n+three", "<ol>\n<li>one<ul>\n<li>two</li>\n</ul>\n</li>\n<li>three</li>\n</ol>\n")]
        [InlineData(">q1\n>>q2\n<<\nafter", "<blockquote>\nq1<blockquote>\nq2</blockquote>\n</blockquote>\n<p>\nafter</p>\n")]
        [InlineData("|a| b | c|\n|1|2|3|", "<table border=\"\">\n<tr><td>a</td><td align=\"center\">b</td><td align=\"right\">c</td></tr>\n"
            + "<tr><td>1</td><td>2</td><td>3</td></tr>\n</table>\n")]
        [InlineData(" x<y\n z\n----", "<pre>x&lt;y\nz</pre>\n<hr />\n")]
        [InlineData("[[A1]] [[go>..\\C]] [[none]] [[up>..]]", "<p>\n<a href=\"about:A\\A1\">A1</a> <a href=\"about:C\">go</a> <a href=\"none\">none</a> <a href=\"..\">up</a></p>\n")]
        [InlineData("''s'' '''i''' %%d ''e''%% <&>", "<p>\n<strong>s</strong> <i>i</i> <del>d <strong>e</strong></del> &lt;&amp;&gt;</p>\n")]
        public void MarkupBecomesHtml(string text, string html)
        {
            // The preview converter turns found targets into about: plus their absolute path, e.g.
            // [[go>..\C]] from A gives about:C. [[none]] and [[up>..]] keep their text as href. In
            // the quote case >> sets level 2 and << drops it to 0. In the table case, spaces on
            // both sides of b centre it, a leading space right-aligns c.
            Assert.Equal(html, Convert(text, new PreviewHtmlFileNameConverter()));
        }

        [Theory]
        [InlineData("a\n#embed{{\nb", 3, "複数行関数embedが終了していません。")]
        [InlineData(">a\n<<", 2, "ブロック引用レベルを負の値にすることはできません。")]
        [InlineData("a\n&nothing()", 2, "未定義の関数です。")]
        [InlineData("&ref()", 1, "関数refに必須の引数srcが含まれていません。")]
        [InlineData("&ref(a.png,alt=x)", 1, "関数refには引数altは許されていません。")]
        [InlineData("&ref(a.png,src=b.png)", 1, "関数refの引数srcが重複して指定されています。")]
        [InlineData("#embed(x){{\ny\n}}", 3, "関数embedの引数srcが重複して指定されています。")]
        [InlineData("&ref(src=)", 1, "関数refの引数srcの値が空です。")]
        [InlineData("&ref(=a.png)", 1, "関数refの引数名が指定されていません。")]
        public void FailureGivesLine(string text, int lineCount, string message)
        {
            var e = Assert.Throws<WikiConverterException>(() => Convert(text));
            Assert.Equal(lineCount, e.LineCount);
            Assert.StartsWith(message, e.InnerException.Message);
        }

        [Theory]
        [InlineData("&contents()\n*Intro\n**Detail\n*End", "<ul>\n<li>Intro<ul>\n<li>Detail</li>\n</ul>\n</li>\n<li>End</li>\n</ul>\n")]
        [InlineData("&contents(level=1)\n*Intro\n**Detail", "<ul>\n<li>Intro</li>\n</ul>\n")]
        [InlineData("&ls()", "<ul>\n<li><a href=\"A\\A1\">A1</a>\n</li>\n<li><a href=\"A\\A2\">A2</a></li>\n</ul>\n")]
        [InlineData("&ls(depth=-1)", "<ul>\n<li><a href=\"A\\A1\">A1</a>\n<ul>\n<li><a href=\"A\\A1\\A1a\">A1a</a></li>\n</ul>\n</li>\n<li><a href=\"A\\A2\">A2</a></li>\n</ul>\n")]
        [InlineData("&ls(path=A1)", "<ul>\n<li><a href=\"A\\A1\\A1a\">A1a</a></li>\n</ul>\n")]
        [InlineData("&ls(path=\\,depth=2,ignoreMe=true)", "<ul>\n<li><a href=\"C\">C</a></li>\n</ul>\n")]
        [InlineData("&ref(logo.png,width=32)", "<img src=\"logo.png\" width=\"32\" />")]
        [InlineData("a\n#embed{{\n<b>raw</b>\n}}", "</p>\n\n<b>raw</b>")]
        public void FunctionsWriteTheirHtml(string text, string html)
        {
            // Only containment is checked. A1's item ends with a newline before </li> because it
            // has a child, even when default depth hides it. Unlike ref's alt, ignoreMe passes ls
            // without error. embed closes the open paragraph and writes its body unescaped.
            Assert.Contains(html, Convert(text));
        }

        [Fact]
        public void PreviewLinksAreAboutPaths()
        {
            m_document.Template = "$(breadcrumb)|$(body)";
            m_a1.Text = "&ls()";
            // The preview converter also changes breadcrumb and ls hrefs to about: paths, which
            // the null converter leaves bare.
            Assert.Equal("<a href=\"about:A\">A</a> &gt; A1|<p>\n<ul>\n<li><a href=\"about:A\\A1\\A1a\">A1a</a></li>\n</ul>\n</p>\n",
                m_a1.Convert(m_document, Converter, new PreviewHtmlFileNameConverter()).Replace("\r\n", "\n"));
        }

        private class OtherConverter : WikiConverterBase
        {
            public OtherConverter() : base("other") { }

            public override string Convert(Document document, DocumentPage page, IHtmlFileNameConverter htmlFileNameConverter)
            {
                return "";
            }
        }

        private class OtherOnlyFunction : WikiFunctionBase
        {
            public OtherOnlyFunction() : base("other", "src")
            {
                // Listing OtherConverter here binds this function to that converter type alone.
                TargetWikiConverterTypes.Add(typeof(OtherConverter));
            }

            public override string Convert(Document document, DocumentPage page, IHtmlFileNameConverter htmlFileNameConverter, Dictionary<string, string> argMap)
            {
                return "";
            }
        }

        [Fact]
        public void ManagerFindsConvertersAndFunctions()
        {
            var manager = new WikiConverterManager();
            // The manager's keys come back in name order, and neither nested test type here
            // appears among them.
            Assert.Equal(new[] { "デフォルト" }, manager.WikiConverters.Keys);
            Assert.Equal(new[] { "contents", "embed", "ls", "ref" }, manager.WikiFunctions.Keys);

            // The default converter refuses a function bound to another type with
            // ArgumentException. The matching converter accepts it without throwing.
            Assert.Throws<ArgumentException>(() => new DefaultWikiConverter().AddWikiFunction(new OtherOnlyFunction()));
            new OtherConverter().AddWikiFunction(new OtherOnlyFunction());
        }
    }
}
