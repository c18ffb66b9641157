/*
 * Gives converters a display name and a registry of wiki functions keyed by function name.
 * AddWikiFunction rejects a function that lists target converter types when this converter's
 * runtime type neither is one of them nor derives from one. Registering a second function under an
 * existing name fails in the dictionary. Subclasses fetch registered functions with
 * GetWikiFunction.
 */
using System;
using System.Collections.Generic;

namespace WikiHelpBuilder
{
    public abstract class WikiConverterBase : IWikiConverter
    {
        private Dictionary<string, IWikiFunction> m_wikiFunctionMap = new Dictionary<string, IWikiFunction>();

        protected WikiConverterBase(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an unregistered name.
        /// </summary>
        protected IWikiFunction GetWikiFunction(string functionName)
        {
            return m_wikiFunctionMap[functionName];
        }

        #region IWikiConverter メンバ

        public string Name { get; private set; }

        public void AddWikiFunction(IWikiFunction wikiFunction)
        {
            if (wikiFunction.TargetWikiConverterTypes != null && wikiFunction.TargetWikiConverterTypes.Count > 0)
            {
                var isTarget = false;
                foreach (var type in wikiFunction.TargetWikiConverterTypes)
                {
                    if (GetType() == type || GetType().IsSubclassOf(type))
                    {
                        isTarget = true;
                        break;
                    }
                }
                if (!isTarget)
                {
                    throw new ArgumentException("この変換器には使用できない関数です。");
                }
            }
            m_wikiFunctionMap.Add(wikiFunction.FunctionName, wikiFunction);
        }

        public abstract string Convert(Document document, DocumentPage page,
            IHtmlFileNameConverter htmlFileNameConverter);

        #endregion
    }
}
