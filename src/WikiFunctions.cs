/*
 * Declares the contracts between the document, the converters that turn page text into HTML, the
 * functions those converters call, and the page-to-file-name mapping used for files and links.
 */
using System;
using System.Collections.Generic;

namespace WikiHelpBuilder
{
	public interface IHtmlFileNameConverter
	{
		void    Initialize(Document document);
		string GetFileName(DocumentPage page);
	}

    public interface IWikiConverter
        {
            string Name { get; }

            void AddWikiFunction(IWikiFunction wikiFunction);
            string Convert(Document document, DocumentPage page, IHtmlFileNameConverter htmlFileNameConverter);
        }

    public interface IWikiFunction
        {
            string FunctionName { get; }
            string DefaultArgName { get; }
            
            ICollection<string> PermittedArgNames { get; }
            ICollection<string> MandatoryArgNames { get; }
            ICollection<Type> TargetWikiConverterTypes { get; }

            /// <summary>
            /// argMap holds the call's named arguments; implementations check optional ones with
            /// ContainsKey before indexing them.
            /// </summary>
            string Convert(Document document, DocumentPage page, IHtmlFileNameConverter htmlFileNameConverter, Dictionary<string, string> argMap);
        }
}
