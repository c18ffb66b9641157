/*
 * Defines embed, which returns its mandatory default argument src unchanged, so the inline text or
 * multi-line body goes into the page as raw HTML.
 */
using System;
using System.Collections.Generic;

namespace WikiHelpBuilder
{
    public class EmbedFunction : WikiFunctionBase
    {
        public EmbedFunction() : base("embed", "src")
        {
            MandatoryArgNames.Add("src");
        }

        public override string Convert(Document document, DocumentPage page,
            IHtmlFileNameConverter htmlFileNameConverter, Dictionary<string, string> argMap)
        {
            return argMap["src"];
        }
    }
}
