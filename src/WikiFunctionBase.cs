/*
 * Supplies the name, default argument name and argument rules that the converter checks before
 * calling Convert. Every collection starts empty for subclasses to fill in their constructors. An
 * empty TargetWikiConverterTypes lets the function be added to any converter. The default argument
 * name must still be listed as mandatory or permitted to be accepted.
 */
using System;
using System.Collections.Generic;

namespace WikiHelpBuilder
{
    public abstract class WikiFunctionBase : IWikiFunction
    {
        protected WikiFunctionBase(string functionName, string defaultArgName)
        {
            FunctionName = functionName;
            DefaultArgName = defaultArgName;
            PermittedArgNames = new List<string>();
            MandatoryArgNames = new List<string>();
            TargetWikiConverterTypes = new List<Type>();
        }

        #region IWikiFunction メンバ

        public string FunctionName { get; protected set; }

        public string DefaultArgName { get; protected set; }

        public ICollection<string> PermittedArgNames { get; private set; }

        public ICollection<string> MandatoryArgNames { get; private set; }

        public ICollection<Type> TargetWikiConverterTypes { get; private set; }

        public abstract string Convert(
            Document document,
            DocumentPage page,
            IHtmlFileNameConverter htmlFileNameConverter,
            Dictionary<string, string> argMap);

        #endregion
    }
}
