/*
 * Builds a nested HTML table of contents from the asterisk heading lines of the page's wiki text.
 * Convert skips lines inside multi-line function blocks and places each heading in a tree of
 * ContentsItem nodes by its depth. The tree then renders itself as nested lists, cut off at the
 * requested level.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace WikiHelpBuilder
{
	public class ContentsFunction : WikiFunctionBase
	{
		private class ContentsItem
		{
			private string                    m_name  = "";
			public  string                    Name    { get { return m_name;  } set { m_name  = value; } }
			
			private LinkedList<ContentsItem>  m_items = new LinkedList<ContentsItem>();
			public  LinkedList<ContentsItem>  Items   { get { return m_items; } }

			/// <summary>
			/// Renders this item's name, then its children as a &lt;ul&gt;. A positive level counts
			/// down by one per nesting step, so level 1 shows one list of direct children and level
			/// 0 shows none. A negative level never reaches 0, so every depth is shown.
			/// </summary>
			public  string GetHtmlText(int level)
			{
				StringBuilder builder = new StringBuilder();
				
				if (!string.IsNullOrEmpty(Name))
				{
					builder.Append(Name);
				}
				
				if (level != 0 && Items.Count > 0)
				{
					builder.AppendLine("<ul>");
					foreach (ContentsItem item in Items)
					{
						builder.Append("<li>");
						builder.Append(item.GetHtmlText(level > 0 ? level - 1 : level));
						builder.AppendLine("</li>");
					}
					builder.AppendLine("</ul>");
				}

				return builder.ToString();
			}
		}

		private static readonly Regex s_multilineFunctionStartRegex = new Regex(@"^#([a-zA-Z0-9_]+)(\(([^\)]*)\))?(\{{2,})\s*$");
		private static readonly Regex s_multilineFunctionEndRegex   = new Regex(@"^(\}{2,})\s*$");
		private static readonly Regex s_titleRegex                  = new Regex(@"^(\*{1,6})([^\*].*)\s*$");

		public ContentsFunction() :
			base("contents", "level")
		{
			PermittedArgNames.Add("level");
		}

		public override string Convert(Document document, DocumentPage page, IHtmlFileNameConverter htmlFileNameConverter, Dictionary<string, string> argMap)
		{
			ContentsItem   contentsItem = new ContentsItem();
			int            bracket      = 0;

			string[] lines = page.Text.Split('\n');

			foreach (string line in lines)
			{
				if (bracket != 0)
				{
					Match multilineFunctionEndMatch = s_multilineFunctionEndRegex.Match(line);
					// Inside a multi-line function block, every line is ignored until a closing
					// line has exactly as many braces as the opener; for example, '#f{{{' ends
					// only at '}}}'.
					if (multilineFunctionEndMatch.Success && multilineFunctionEndMatch.Groups[1].Length == bracket)
					{
						// 複数行関数終了
						bracket = 0;
					}

					continue;
				}
				if (line == "")
				{
					continue;
				}

				Match match;

				if ((match = s_multilineFunctionStartRegex.Match(line)).Success)
				{
					// 複数行関数
					bracket = match.Groups[4].Value.Length;
				}
				else if ((match = s_titleRegex.Match(line)).Success)
				{
					int titleLevel = match.Groups[1].Length;
					ContentsItem cursor = contentsItem;
					
					// Walks down one level per extra asterisk, always through the last item at
					// each level, and adds an unnamed item where a level has none yet. For
					// example, '**A' with no earlier '*' heading puts A under a new nameless top
					// item.
					for (int i = 0;  i < titleLevel - 1;  ++i)
					{
						if (cursor.Items.Count == 0)
						{
							cursor.Items.AddLast(new ContentsItem());
						}
						cursor = cursor.Items.Last.Value;
					}

					cursor.Items.AddLast(new ContentsItem() {Name = match.Groups[2].Value });
				}
			}

			// Without a level argument, -1 is used, so every heading depth appears.
			return contentsItem.GetHtmlText(argMap.ContainsKey("level") ? int.Parse(argMap["level"]) : -1);
		}
	}
}
