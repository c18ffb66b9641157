/*
 * Turns a page's wiki text into an HTML fragment one line at a time. Convert tests each line
 * against the block patterns in a fixed order and keeps a stack of open tag names, so nested
 * lists, quotes, tables, preformatted runs and paragraphs close in the right order. A blank line
 * or the end of the text closes everything still open. Text inside a block goes through
 * ConvertInline, which renders links, inline functions and emphasis, and resolves link targets
 * with ConvertTitle. Functions, inline or with a multi-line body, are looked up by name in the
 * base class and run through ExecuteFunction, which parses and checks their arguments first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;

namespace WikiHelpBuilder
{
    public class DefaultWikiConverter : WikiConverterBase
    {
        /// <summary>
        /// Separates an argument name from its value. Only the first occurrence splits, so a value
        /// may itself contain '='.
        /// </summary>
        private const string FUNCTION_KEY_VALUE_SPLITTER = "=";

        /// <summary>
        /// Heading: one to six asterisks, then a character that is not an asterisk. The asterisk
        /// count becomes the heading level, so "**Setup" yields h2. Seven or more asterisks never
        /// match, and trailing whitespace stays in group 2 because the greedy group takes it.
        /// </summary>
        private static readonly Regex s_titleRegex = new Regex(@"^(\*{1,6})([^\*].*)\s*$");
        /// <summary>
        /// List item: a run of '+' (numbered) and '-' (bulleted) marks, one per nesting depth,
        /// followed by at least one other character.
        /// </summary>
        private static readonly Regex s_listRegex = new Regex(@"^([\+\-]+)([^\+\-].*)\s*$");
        /// <summary>
        /// Quote line: the number of '&gt;' marks is the quote depth the line wants.
        /// </summary>
        private static readonly Regex s_blockquoteRegex = new Regex(@"^(>+)([^>].*)\s*$");
        /// <summary>
        /// Quote close: a line of only '&lt;' marks lowers the quote depth by their count.
        /// </summary>
        private static readonly Regex s_blockquoteEndRegex = new Regex(@"^(<+)\s*$");
        /// <summary>
        /// Table row, introduced by '|' or ','. That first character is also the cell delimiter for
        /// the rest of the line.
        /// </summary>
        private static readonly Regex s_tableRegex = new Regex(@"^([|,])(.*)$");
        /// <summary>
        /// Horizontal rule: four or more dashes, optionally followed by whitespace.
        /// </summary>
        private static readonly Regex s_hrRegex = new Regex(@"^-{4,}\s*$");
        /// <summary>
        /// Preformatted line: one leading space, which is stripped from the output.
        /// </summary>
        private static readonly Regex s_preRegex = new Regex(@"^ (.*)$");
        /// <summary>
        /// Start of a multi-line function, such as "#name(args){{". Group 1 is the name, group 3
        /// the optional argument text, and group 4 the run of two or more braces that the closing
        /// line must repeat exactly.
        /// </summary>
        private static readonly Regex s_multilineFunctionStartRegex = new Regex(@"^#([a-zA-Z0-9_]+)(\(([^\)]*)\))?(\{{2,})\s*$");
        /// <summary>
        /// Closing line of a multi-line function: only closing braces, whose count is compared with
        /// the opening run.
        /// </summary>
        private static readonly Regex s_multilineFunctionEndRegex = new Regex(@"^(\}{2,})\s*$");
        /// <summary>
        /// Link "[[...]]". The inner text may hold "label&gt;path".
        /// </summary>
        private static readonly Regex s_linkRegex = new Regex(@"\[\[([^\]]+)\]\]");
        /// <summary>
        /// Inline function "&amp;name(args)". The argument text cannot contain ')'.
        /// </summary>
        private static readonly Regex s_inlineFunctionRegex = new Regex(@"&([a-zA-Z0-9_]+)\(([^\)]*)\)");
        /// <summary>
        /// Three quotes on each side, not followed by another quote, rendered as &lt;i&gt;. The
        /// inner text must end in a non-quote character.
        /// </summary>
        private static readonly Regex s_italicRegex = new Regex(@"'''(.*?[^'])'''(?!')");
        /// <summary>
        /// Two quotes on each side, rendered as &lt;strong&gt;. Where this and the three-quote
        /// pattern both match at the same position, ConvertInline takes the three-quote one,
        /// because it is listed earlier in s_inlineRegexes.
        /// </summary>
        private static readonly Regex s_strongRegex = new Regex(@"''(.*?[^'])''(?!')");
        /// <summary>
        /// Text between "%%" pairs, rendered as &lt;del&gt;. The lazy group stops at the first
        /// closing pair.
        /// </summary>
        private static readonly Regex s_delRegex = new Regex(@"%%(.*?)%%");

        /// <summary>
        /// Tags whose block lasts only while consecutive lines keep matching the given pattern.
        /// Convert closes such a block at the first line that does not match.
        /// </summary>
        private static readonly Dictionary<string, Regex> s_oneLineTagMap = new Dictionary<string, Regex>();

        /// <summary>
        /// Inline patterns in priority order. When two match at the same position, ConvertInline
        /// uses the one listed first.
        /// </summary>
        private static readonly IList<Regex> s_inlineRegexes = new List<Regex>();

        static DefaultWikiConverter()
        {
            s_oneLineTagMap.Add("table", s_tableRegex);
            s_oneLineTagMap.Add("pre", s_preRegex);
            // The order of these additions is the tie-break order ConvertInline uses.
            s_inlineRegexes.Add(s_linkRegex);
            s_inlineRegexes.Add(s_inlineFunctionRegex);
            s_inlineRegexes.Add(s_italicRegex);
            s_inlineRegexes.Add(s_strongRegex);
            s_inlineRegexes.Add(s_delRegex);
        }

        /// <summary>
        /// The display name passed to the base is what Name and ToString return.
        /// </summary>
        public DefaultWikiConverter()
            : base("デフォルト")
        {
        }

        /// <summary>
        /// Builds a name-to-value map from the comma-separated argument text, adds the multi-line
        /// body as the default argument when one is given, checks the map against the function's
        /// mandatory and permitted names, and returns the function's output as it is. For a
        /// function whose default argument is "src", the text "a=1, 2" yields a=1 and src=2. Any
        /// failure throws, and Convert wraps it with the line number.
        /// </summary>
        private string ExecuteFunction(Document document, DocumentPage page,
            string name, string args, string defaultArg, IHtmlFileNameConverter htmlFileNameConverter)
        {
            IWikiFunction function = null;
            try
            {
                // The base lookup is a dictionary indexer, which throws KeyNotFoundException for
                // an unknown name. That failure is rethrown with a message, keeping the original
                // as the inner exception.
                function = GetWikiFunction(name);
            }
            catch (Exception e)
            {
                throw new Exception("未定義の関数です。", e);
            }

            var argMap = new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(args))
            {
                // Splitting on every comma means no value can contain a comma. An empty piece,
                // such as the middle of "a,,b", falls to the unnamed branch with an empty value
                // and is rejected below.
                foreach (var arg in args.Split(','))
                {
                    string key, value;
                    // Splits at the first '=' only, so "title=a=b" gives key "title" and value
                    // "a=b". Both sides are trimmed.
                    if (arg.Contains(FUNCTION_KEY_VALUE_SPLITTER))
                    {
                        var eqIndex = arg.IndexOf(FUNCTION_KEY_VALUE_SPLITTER);
                        key = arg.Substring(0, eqIndex).Trim();
                        value = arg.Substring(eqIndex + FUNCTION_KEY_VALUE_SPLITTER.Length).Trim();
                    }
                    else
                    {
                        // An unnamed argument belongs to the default argument name, so two unnamed
                        // arguments collide as duplicates.
                        key = function.DefaultArgName;
                        value = arg.Trim();
                    }

                    // Reached with an empty name from "=x", or from an unnamed argument when the
                    // function has no default argument name.
                    if (string.IsNullOrEmpty(key))
                    {
                        throw new ArgumentException(
                            string.Format("関数{0}の引数名が指定されていません。", function.FunctionName)
                            );
                    }
                    if (string.IsNullOrEmpty(value))
                    {
                        throw new ArgumentException(
                            string.Format("関数{0}の引数{1}の値が空です。", function.FunctionName, key),
                            key);
                    }
                    if (argMap.ContainsKey(key))
                    {
                        throw new ArgumentException(
                            string.Format("関数{0}の引数{1}が重複して指定されています。", function.FunctionName, key),
                            key);
                    }

                    argMap.Add(key, value);
                }
            }

            // defaultArg is the multi-line body, and inline calls pass null. The body counts as
            // the default argument, so also giving that argument in the parentheses is a
            // duplicate.
            if (defaultArg != null)
            {
                if (argMap.ContainsKey(function.DefaultArgName))
                {
                    throw new ArgumentException(
                        string.Format("関数{0}の引数{1}が重複して指定されています。",
                            function.FunctionName, function.DefaultArgName),
                        function.DefaultArgName
                        );
                }

                argMap.Add(function.DefaultArgName, defaultArg);
            }

            // Mandatory names are checked before unknown ones. A list that lacks a required name
            // reports that first, even if it also has a name that is not allowed.
            foreach (var mandatoryArgName in function.MandatoryArgNames)
            {
                if (!argMap.ContainsKey(mandatoryArgName))
                {
                    throw new ArgumentException(
                        string.Format("関数{0}に必須の引数{1}が含まれていません。", function.FunctionName, mandatoryArgName),
                        mandatoryArgName);
                }
            }
            // Every given name must be listed as mandatory or permitted. A default argument name
            // listed in neither collection is rejected here.
            foreach (var key in argMap.Keys)
            {
                if (!function.MandatoryArgNames.Contains(key) && !function.PermittedArgNames.Contains(key))
                {
                    throw new ArgumentException(
                        string.Format("関数{0}には引数{1}は許されていません。", function.FunctionName, key),
                        key);
                }
            }

            // Both callers insert the result into the HTML without encoding it.
            return function.Convert(document, page, htmlFileNameConverter, argMap);
        }

        /// <summary>
        /// Returns Name, so the converter shows as its display name when turned into text.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        #region WikiConverterBase メンバ

        /// <summary>
        /// Walks the text line by line while tracking open tags. While a multi-line function is
        /// open, lines are collected verbatim as its body until the matching closing line.
        /// Otherwise each line is tested in this order: function start, quote, quote close,
        /// heading, list, table, preformatted, rule, and plain text as the fallback. Any exception,
        /// including a wiki syntax error, is rethrown as WikiConverterException with the 1-based
        /// number of the line being processed.
        /// </summary>
        public override string Convert(Document document, DocumentPage page,
            IHtmlFileNameConverter htmlFileNameConverter)
        {
            // Pukiwiki記法っぽいものを実装した。

            var currentLine = 0;
            try
            {
                var writer = new StringWriter();
                var htmlWriter = new HtmlTextWriter(writer);
                // Names of open elements, innermost on top. Enumerating a Stack yields the top
                // first, and the quote-depth counting below depends on that.
                var tagStack = new Stack<string>();
                var multilineFunctionBodyBuilder = new StringBuilder();
                // Non-null exactly while inside a multi-line function block. It switches the loop
                // into body-collecting mode.
                string currentFunctionName = null;
                string currentArgsText = null;
                // Brace count of the opening line. Only a closing line with exactly this count
                // ends the block, so the body of "#f{{{" can contain a "}}" line.
                var multilineFunctionTerminator = 0;
                var multilineFunctionStartLine = 0;
                // CRLF is folded to '\n' first, so no line keeps a trailing '\r' and blank lines
                // are found in CRLF text too.
                foreach (var line in page.Text.Replace("\r\n", "\n").Split('\n'))
                {
                    currentLine++;
                    if (currentFunctionName != null)
                    {
                        var multilineFunctionEndMatch = s_multilineFunctionEndRegex.Match(line);
                        // A closing line with a different brace count falls to the else branch and
                        // becomes body text.
                        if (multilineFunctionEndMatch.Success
                            && multilineFunctionEndMatch.Groups[1].Length == multilineFunctionTerminator)
                        {
                            // Tags left open from before the start line are all closed here, so
                            // the function output is not nested inside an earlier paragraph or
                            // list.
                            while (tagStack.Count > 0)
                            {
                                htmlWriter.WriteEndTag(tagStack.Pop());
                                htmlWriter.WriteLine();
                            }

                            htmlWriter.WriteLine();
                            htmlWriter.Write(
                                ExecuteFunction(document, page,
                                    currentFunctionName, currentArgsText, multilineFunctionBodyBuilder.ToString(),
                                    htmlFileNameConverter));
                            // Returns to normal mode. The body builder is cleared when the next
                            // block starts.
                            currentFunctionName = null;
                        }
                        else
                        {
                            // Lines are joined with the platform newline without a trailing one,
                            // so a one-line body has no newline at all; leading blank lines stay.
                            if (currentLine > multilineFunctionStartLine + 1)
                            {
                                multilineFunctionBodyBuilder.AppendLine();
                            }
                            multilineFunctionBodyBuilder.Append(line);
                        }
                    }
                    else
                    {
                        // Only the top tag is checked. An open table or preformatted block ends at
                        // the first line that does not look like one of its rows, before that line
                        // is handled.
                        if (tagStack.Count > 0
                            && s_oneLineTagMap.ContainsKey(tagStack.Peek())
                            && !s_oneLineTagMap[tagStack.Peek()].IsMatch(line))
                        {
                            htmlWriter.WriteEndTag(tagStack.Pop());
                            htmlWriter.WriteLine();
                        }

                        // A blank line closes every open element, ending paragraphs, lists, quotes
                        // and tables. A line of only spaces is not blank: it matches the
                        // preformatted pattern.
                        if (line == "")
                        {
                            while (tagStack.Count > 0)
                            {
                                htmlWriter.WriteEndTag(tagStack.Pop());
                                htmlWriter.WriteLine();
                            }

                            htmlWriter.WriteLine();
                        }
                        else
                        {
                            var match = s_multilineFunctionStartRegex.Match(line);
                            if (match.Success)
                            {
                                // Tags opened before the start line stay open until the closing
                                // line closes them.
                                multilineFunctionBodyBuilder.Length = 0;
                                currentFunctionName = match.Groups[1].Value;
                                currentArgsText = match.Groups[3].Value;
                                multilineFunctionTerminator = match.Groups[4].Value.Length;
                                multilineFunctionStartLine = currentLine;
                            }
                            else
                            {
                                match = s_blockquoteRegex.Match(line);
                                if (match.Success)
                                {
                                    // Counts quote levels from the innermost open element outward
                                    // and stops at the nearest list item, so quote depth is
                                    // measured inside the current item.
                                    var count = 0;
                                    foreach (var tag in tagStack)
                                    {
                                        if (tag == "li")
                                        {
                                            break;
                                        }
                                        if (tag == "blockquote")
                                        {
                                            count++;
                                        }
                                    }

                                    // Taken before any adjustment. A line at the current depth
                                    // continues the quote after a <br />, while a change of depth
                                    // writes the text straight after the tags that were opened or
                                    // closed.
                                    var sameLevel = count == match.Groups[1].Value.Length;

                                    // Pops until only the requested number of quotes remain. Other
                                    // elements above them, such as a paragraph, are closed along
                                    // the way without changing the count. From depth 3, ">x"
                                    // closes two quotes.
                                    while (count > match.Groups[1].Value.Length)
                                    {
                                        if (tagStack.Peek() == "blockquote")
                                        {
                                            count--;
                                        }
                                        htmlWriter.WriteEndTag(tagStack.Pop());
                                        htmlWriter.WriteLine();
                                    }

                                    // Opens the missing levels: at depth 1, ">>>x" pushes two
                                    // quotes.
                                    for (; count < match.Groups[1].Value.Length; count++)
                                    {
                                        tagStack.Push("blockquote");
                                        htmlWriter.WriteFullBeginTag("blockquote");
                                        htmlWriter.WriteLine();
                                    }

                                    if (sameLevel)
                                    {
                                        htmlWriter.WriteBreak();
                                        htmlWriter.WriteLine();
                                    }

                                    htmlWriter.Write(ConvertInline(document, page, match.Groups[2].Value,
                                        htmlFileNameConverter));
                                }
                                else
                                {
                                    match = s_blockquoteEndRegex.Match(line);
                                    if (match.Success)
                                    {
                                        var count = 0;
                                        foreach (var tag in tagStack)
                                        {
                                            if (tag == "li")
                                            {
                                                break;
                                            }
                                            if (tag == "blockquote")
                                            {
                                                count++;
                                            }
                                        }
                                        // Example: at depth 2, "<" leaves 1 and "<<" leaves 0,
                                        // while "<<<" would go below zero and throws.
                                        var remainingLevel = count - match.Groups[1].Value.Length;
                                        if (remainingLevel < 0)
                                        {
                                            throw new Exception("ブロック引用レベルを負の値にすることはできません。");
                                        }

                                        // Pops as quote lines do: non-quote elements above the
                                        // remaining quotes are closed too.
                                        while (count > remainingLevel)
                                        {
                                            if (tagStack.Peek() == "blockquote")
                                            {
                                                count--;
                                            }
                                            htmlWriter.WriteEndTag(tagStack.Pop());
                                            htmlWriter.WriteLine();
                                        }
                                    }
                                    else
                                    {
                                        match = s_titleRegex.Match(line);
                                        if (match.Success)
                                        {
                                            // The group's length is the number of asterisks, 1 to
                                            // 6.
                                            var tag = string.Format("h{0}", match.Groups[1].Length);
                                            // The heading is written at the current position,
                                            // without closing anything or pushing onto the tag
                                            // stack.
                                            htmlWriter.WriteFullBeginTag(tag);
                                            htmlWriter.WriteBeginTag("a");
                                            // The heading text as written, attribute-encoded,
                                            // becomes the anchor name.
                                            htmlWriter.WriteAttribute("name", match.Groups[2].Value, true);
                                            htmlWriter.Write('>');
                                            htmlWriter.Write(ConvertInline(document, page, match.Groups[2].Value,
                                                htmlFileNameConverter));
                                            htmlWriter.WriteEndTag("a");
                                            htmlWriter.WriteEndTag(tag);
                                            htmlWriter.WriteLine();
                                        }
                                        else
                                        {
                                            match = s_listRegex.Match(line);
                                            if (match.Success)
                                            {
                                                // First closes whatever is nested inside the current
                                                // list item, such as a paragraph, quote or table.
                                                // When no list is open, this closes everything.
                                                while (tagStack.Count > 0 && tagStack.Peek() != "li")
                                                {
                                                    htmlWriter.WriteEndTag(tagStack.Pop());
                                                    htmlWriter.WriteLine();
                                                }

                                                // The wanted depth is the mark count. The held depth
                                                // is the number of open list items anywhere on the
                                                // stack.
                                                var level = match.Groups[1].Value.Length;
                                                var count = 0;
                                                foreach (var tag in tagStack)
                                                {
                                                    if (tag == "li")
                                                    {
                                                        count++;
                                                    }
                                                }
                                                // Each step closes the innermost item and its list.
                                                // Going from "+-x" to "+y", the inner li and ul
                                                // close, leaving depth 1.
                                                while (count > level)
                                                {
                                                    if (tagStack.Peek() == "li")
                                                    {
                                                        count--;
                                                        htmlWriter.WriteEndTag(tagStack.Pop());
                                                        htmlWriter.WriteLine();
                                                    }
                                                    htmlWriter.WriteEndTag(tagStack.Pop());
                                                    htmlWriter.WriteLine();
                                                }
                                                // At the same depth, the current item is ended and a
                                                // new one begun in the same list. The end and begin
                                                // tags are written directly, so the stack keeps its
                                                // single li entry for the item.
                                                if (count == level)
                                                {
                                                    while (tagStack.Count > 0 && tagStack.Peek() != "li")
                                                    {
                                                        htmlWriter.WriteEndTag(tagStack.Pop());
                                                        htmlWriter.WriteLine();
                                                    }
                                                    htmlWriter.WriteEndTag("li");
                                                    htmlWriter.WriteLine();
                                                    htmlWriter.WriteFullBeginTag("li");
                                                }
                                                // Opens one list and one item per missing level,
                                                // choosing ol for '+' and ul for '-' by the mark at
                                                // that depth. Marks at depths already open are not
                                                // re-read, so "-x" after "+a" continues the numbered
                                                // list.
                                                while (count < level)
                                                {
                                                    var tag = match.Groups[1].Value[count] == '+' ? "ol" : "ul";
                                                    count++;
                                                    tagStack.Push(tag);
                                                    htmlWriter.WriteFullBeginTag(tag);
                                                    htmlWriter.WriteLine();
                                                    tagStack.Push("li");
                                                    htmlWriter.WriteFullBeginTag("li");
                                                }

                                                htmlWriter.Write(ConvertInline(document, page, match.Groups[2].Value,
                                                    htmlFileNameConverter));
                                            }
                                            else
                                            {
                                                match = s_tableRegex.Match(line);
                                                if (match.Success)
                                                {
                                                    // Consecutive table rows share one table, which the
                                                    // first row pushes.
                                                    if (tagStack.Count == 0 || tagStack.Peek() != "table")
                                                    {
                                                        tagStack.Push("table");
                                                        htmlWriter.WriteBeginTag("table");
                                                        htmlWriter.WriteAttribute("border", "");
                                                        htmlWriter.WriteLine('>');
                                                    }
                                                    // The row's first character picks the delimiter, so
                                                    // "|a,b" is a single cell "a,b".
                                                    var cells = match.Groups[2].Value
                                                        .Split(match.Groups[1].Value[0]);

                                                    // With '|' a trailing empty cell is dropped, so
                                                    // "|a|b|" has two cells. With ',' it is kept, so
                                                    // ",a,b," has three.
                                                    if (match.Groups[1].Value[0] != ',' && cells[cells.Length - 1] == "")
                                                    {
                                                        var splitCells = cells;
                                                        cells = new string[splitCells.Length - 1];
                                                        Array.Copy(splitCells, cells, cells.Length);
                                                    }

                                                    htmlWriter.WriteFullBeginTag("tr");
                                                    foreach (var cell in cells)
                                                    {
                                                        htmlWriter.WriteBeginTag("td");
                                                        // Alignment comes from padding. Space on both sides
                                                        // centres the cell, space only before right-aligns
                                                        // it, and otherwise no align attribute is written.
                                                        // "| x |" gives one centred cell.
                                                        if (cell.Length > 0 && Char.IsWhiteSpace(cell[0]))
                                                        {
                                                            if (Char.IsWhiteSpace(cell[cell.Length - 1]))
                                                                htmlWriter.WriteAttribute("align", "center");
                                                            else
                                                                htmlWriter.WriteAttribute("align", "right");
                                                        }
                                                        htmlWriter.Write('>');
                                                        htmlWriter.Write(ConvertInline(document, page, cell.Trim(),
                                                            htmlFileNameConverter));
                                                        htmlWriter.WriteEndTag("td");
                                                    }
                                                    htmlWriter.WriteEndTag("tr");
                                                    htmlWriter.WriteLine();
                                                }
                                                else
                                                {
                                                    match = s_preRegex.Match(line);
                                                    if (match.Success)
                                                    {
                                                        // The first line opens the block with no newline
                                                        // after the tag, and each later line writes its
                                                        // newline first, so the block has no leading or
                                                        // trailing blank line.
                                                        if (tagStack.Count == 0 || tagStack.Peek() != "pre")
                                                        {
                                                            tagStack.Push("pre");
                                                            htmlWriter.WriteFullBeginTag("pre");
                                                        }
                                                        else
                                                        {
                                                            htmlWriter.WriteLine();
                                                        }
                                                        // Preformatted text is encoded but gets no inline
                                                        // markup.
                                                        htmlWriter.WriteEncodedText(match.Groups[1].Value);
                                                    }
                                                    else
                                                    {
                                                        // A dash line reaches here only when the list
                                                        // pattern failed, which happens only when nothing
                                                        // follows the dashes on the line.
                                                        match = s_hrRegex.Match(line);
                                                        if (match.Success)
                                                        {
                                                            htmlWriter.WriteBeginTag("hr");
                                                            htmlWriter.WriteLine(" />");
                                                        }
                                                        else
                                                        {
                                                            // A fallback plain line opens a paragraph only when
                                                            // nothing is open. Inside any open element,
                                                            // including a list item or quote, it continues that
                                                            // element after a <br />.
                                                            if (tagStack.Count == 0)
                                                            {
                                                                tagStack.Push("p");
                                                                htmlWriter.WriteFullBeginTag("p");
                                                                htmlWriter.WriteLine();
                                                            }
                                                            else
                                                            {
                                                                htmlWriter.WriteBreak();
                                                                htmlWriter.WriteLine();
                                                            }
                                                            htmlWriter.Write(ConvertInline(document, page, line,
                                                                htmlFileNameConverter));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // A block still collecting its body at the end of the text is an error and is not
                // closed implicitly.
                if (currentFunctionName != null)
                {
                    throw new Exception(string.Format("複数行関数{0}が終了していません。", currentFunctionName));
                }

                while (tagStack.Count > 0)
                {
                    htmlWriter.WriteEndTag(tagStack.Pop());
                    htmlWriter.WriteLine();
                }
                return writer.ToString();
            }
            catch (Exception e)
            {
                // currentLine is the line where the failure happened. For an unclosed function it
                // is the total line count.
                throw new WikiConverterException(currentLine, "変換に失敗しました。", e);
            }
        }

        /// <summary>
        /// Resolves a backslash-separated page path, relative to the given page, to a file name
        /// from htmlFileNameConverter. An empty segment jumps to the document root, so "\A\B" is
        /// absolute. "." stays put, ".." goes to the parent, and any other segment picks the first
        /// child with that title. A plain name means a child of the current page, so a sibling is
        /// written "..\Name". An unresolvable segment or a missing converter returns the title
        /// unchanged.
        /// </summary>
        private string ConvertTitle(Document document, DocumentPage page, string title,
            IHtmlFileNameConverter htmlFileNameConverter)
        {
            var pathes = title.Split('\\');

            DocumentNode currentPage = page;
            foreach (var path in pathes)
            {
                if (path == "")
                {
                    currentPage = document;
                }
                else if (path == ".")
                {
                    // Nothing to do.
                }
                else if (path == "..")
                {
                    // ".." is followed only from a page. When the current node is not a page, the
                    // path cannot climb further and the title is returned.
                    if (currentPage is DocumentPage)
                    {
                        currentPage = ((DocumentPage)currentPage).ParentNode;
                    }
                    else
                    {
                        return title;
                    }
                }
                else
                {
                    var find = false;
                    foreach (var subPage in currentPage)
                    {
                        if (subPage.Title == path)
                        {
                            currentPage = subPage;
                            find = true;
                            break;
                        }
                    }
                    if (!find)
                    {
                        return title;
                    }
                }
            }

            // A path that ends on the document itself, such as "\" or ".." from a top-level page,
            // has no file, so the original title comes back as for an unresolved path.
            if (htmlFileNameConverter != null && currentPage is DocumentPage)
            {
                return htmlFileNameConverter.GetFileName((DocumentPage)currentPage);
            }
            else
            {
                return title;
            }
        }

        /// <summary>
        /// Finds the inline pattern that matches earliest, HTML-encodes the plain text before it,
        /// renders the match, and continues after it until the end of the text. Emphasis and
        /// strike-through recurse on their inner text, so "''a %%b%%''" becomes &lt;strong&gt;a
        /// &lt;del&gt;b&lt;/del&gt;&lt;/strong&gt;. Each pattern consumes at least four characters,
        /// so index always advances.
        /// </summary>
        private string ConvertInline(Document document, DocumentPage page, string text,
            IHtmlFileNameConverter htmlFileNameConverter)
        {
            var builder = new StringBuilder();

            var index = 0;
            while (index < text.Length)
            {
                Regex regex = null;
                Match match = null;

                // Each pattern is searched from index onward. The earliest start wins, and on a
                // tie the strict comparison keeps the pattern listed first.
                foreach (var inlineRegex in s_inlineRegexes)
                {
                    if (inlineRegex.IsMatch(text, index))
                    {
                        var newMatch = inlineRegex.Match(text, index);
                        if (match == null || newMatch.Index < match.Index)
                        {
                            regex = inlineRegex;
                            match = newMatch;
                        }
                    }
                }

                {
                    string normalString;
                    if (match != null)
                    {
                        normalString = text.Substring(index, match.Index - index);
                        index = match.Index + match.Value.Length;
                    }
                    else
                    {
                        normalString = text.Substring(index);
                        index = text.Length;
                    }
                    // Text outside markup is HTML-encoded. The matched markup is not part of it.
                    builder.Append(HttpUtility.HtmlEncode(normalString));
                }

                if (regex == s_linkRegex)
                {
                    var markup = match.Groups[1].Value;

                    string href;
                    string markupText;
                    {
                        // The first '>' separates label from path: "[[Install>..\Setup]]" shows
                        // "Install" and links to the sibling page Setup. Without '>', the whole
                        // text is both label and path.
                        var separatorIndex = markup.IndexOf('>');
                        if (separatorIndex != -1)
                        {
                            var path = markup.Substring(separatorIndex + 1);
                            href = ConvertTitle(document, page, path, htmlFileNameConverter);
                            markupText = markup.Substring(0, separatorIndex);
                        }
                        else
                        {
                            href = ConvertTitle(document, page, markup, htmlFileNameConverter);
                            markupText = markup;
                        }
                    }
                    // The label is encoded but gets no further inline markup.
                    builder.AppendFormat("<a href=\"{0}\">{1}</a>", href,
                        HttpUtility.HtmlEncode(markupText));
                }
                else if (regex == s_inlineFunctionRegex)
                {
                    // Inline calls have no body, so defaultArg is null. The argument text is
                    // trimmed first.
                    builder.Append(ExecuteFunction(
                        document, page, match.Groups[1].Value, match.Groups[2].Value.Trim(), null,
                        htmlFileNameConverter));
                }
                else if (regex == s_strongRegex)
                {
                    builder.Append("<strong>");
                    builder.Append(ConvertInline(document, page, match.Groups[1].Value, htmlFileNameConverter));
                    builder.Append("</strong>");
                }
                else if (regex == s_italicRegex)
                {
                    builder.Append("<i>");
                    builder.Append(ConvertInline(document, page, match.Groups[1].Value, htmlFileNameConverter));
                    builder.Append("</i>");
                }
                else if (regex == s_delRegex)
                {
                    builder.Append("<del>");
                    builder.Append(ConvertInline(document, page, match.Groups[1].Value, htmlFileNameConverter));
                    builder.Append("</del>");
                }
            }

            return builder.ToString();
        }

        #endregion
    }
}
