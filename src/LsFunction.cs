/*
 * Renders the child pages of a chosen page, or of the whole document, as nested <ul> link lists
 * down to a given depth. It can optionally leave out the page being converted.
 */
using System.Collections.Generic;
using System.Text;

namespace WikiHelpBuilder
{
    public class LsFunction : WikiFunctionBase
    {
        public LsFunction() :
            base("ls", "path")
        {
            PermittedArgNames.Add("path");
            PermittedArgNames.Add("depth");
            PermittedArgNames.Add("ignoreMe");
        }

        public override string Convert(Document document, DocumentPage page, IHtmlFileNameConverter htmlFileNameConverter, Dictionary<string, string> argMap)
        {
            // With a path argument, the children of the page GetPage returns are listed; if
            // GetPage returns null, the document's top-level pages are listed instead.
            DocumentPage targetPage = argMap.ContainsKey("path") ? page.GetPage(document, argMap["path"]) : page;

            // Depth defaults to 1, meaning direct children only, and a negative depth lists every
            // level. Non-numeric text makes Parse throw.
            int  depth    = argMap.ContainsKey("depth")    ? int. Parse(argMap["depth"])    : 1;
            bool ignoreMe = argMap.ContainsKey("ignoreMe") ? bool.Parse(argMap["ignoreMe"]) : false;

            StringBuilder builder = new StringBuilder();
            ConvertSub(builder, page, targetPage ?? (DocumentNode)document, htmlFileNameConverter, depth, ignoreMe);
            
            return builder.ToString();
        }

        /// <summary>
        /// Each call emits one &lt;ul&gt; for node's children and recurses into a child only while
        /// depth stays non-zero; for example, depth 2 lists children and grandchildren. A negative
        /// depth is passed down unchanged.
        /// </summary>
        private void ConvertSub(StringBuilder builder, DocumentPage me, DocumentNode node, IHtmlFileNameConverter htmlFileNameConverter, int depth, bool ignoreMe)
        {
            if (depth == 0)
            {
                return;
            }

            builder.AppendLine("<ul>");

            foreach (DocumentPage child in node)
            {
                // Skipping the current page also drops its whole subtree from the list.
                if (ignoreMe && child == me)
                {
                    continue;
                }

                // Links use the exported file name when a converter is given, and the page's
                // AbsolutePath otherwise.
                builder.AppendFormat("<li><a href=\"{0}\">{1}</a>",
                                     (htmlFileNameConverter == null ? child.AbsolutePath : htmlFileNameConverter.GetFileName(child)),
                                     System.Web.HttpUtility.HtmlEncode(child.Title));

                if (child.Count > 0)
                {
                    builder.AppendLine();
                    
                    ConvertSub(builder, me, child, htmlFileNameConverter, depth < 0 ? depth : depth - 1, ignoreMe);
                }

                builder.AppendLine("</li>");
            }

            builder.AppendLine("</ul>");
        }
    }
}
