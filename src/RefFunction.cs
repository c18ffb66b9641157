/*
 * Turns a ref call into an <img> tag with the required src and optional width and height
 * attributes, copied in as given.
 */
using System.Collections.Generic;
using System.Text;

namespace WikiHelpBuilder
{
	public class RefFunction : WikiFunctionBase
	{
		public RefFunction() :
			base("ref", "src")
		{
			PermittedArgNames.Add("width");
			PermittedArgNames.Add("height");
			MandatoryArgNames.Add("src");
		}

		public override string Convert(Document document, DocumentPage page, IHtmlFileNameConverter htmlFileNameConverter, Dictionary<string, string> argMap)
		{
			StringBuilder builder = new StringBuilder();
			builder.AppendFormat("<img src=\"{0}\" ", argMap["src"]);
			// Width and height appear only when supplied, each followed by a space before the
			// closing />.
			if (argMap.ContainsKey("width"))
			{
				builder.AppendFormat("width=\"{0}\" ", argMap["width"]);
			}
			if (argMap.ContainsKey("height"))
			{
				builder.AppendFormat("height=\"{0}\" ", argMap["height"]);
			}
			builder.Append("/>");

			return builder.ToString();
		}
	}
}
