/*
 * Applies optional clean-up passes to the lines of an XML file, each pass taking the list of lines
 * and returning a new list. Clean runs them in a fixed order chosen by the Configuration flags:
 * CDATA stripping, crossref prefix fixing, namespace removal, tag flattening and reordering of
 * mixed content. Several passes treat an element that spans lines as one unit. They pass a shared
 * index by ref to helpers that advance it past every line they consume, and the calling loop then
 * steps past the element's last line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace JALNOTIA.XmlFileSplitter
{
	internal static class DataCleansing
	{
		internal static List<string> Clean(List<string> content, Configuration configuration)
		{
			if (configuration.CleanCdata)
			{
				content = CleanCdata(content);
			}
			if (configuration.FixCrossrefNamespaces)
			{
				content = FixNamespaces(content);
			}
			// Runs before CleanTags and OrderMixedValues, whose tag names from Configuration take
			// the '_' form when this flag is set, so both sides match.
			if (configuration.RemoveNamespaces)
			{
				content = RemoveNamespaces(content);
			}
			if (configuration.CleanTags != null && configuration.CleanTags.Length > 0)
			{
				content = CleanTags(content, configuration);
			}
			if (configuration.OrderMixedValues != null && configuration.OrderMixedValues.Length > 0)
			{
				content = OrderMixedValues(content, configuration);
			}
			return content;
		}

		private static List<string> OrderMixedValues(List<string> source, Configuration configuration)
		{
			var result = new List<string>();
			int i = 0;
			while (i < source.Count)
			{
				// The first configured tag found on the line wins. HasTag matches by prefix, so
				// tag "item" also matches "<items>".
				var mixedTag = configuration.OrderMixedValues.FirstOrDefault(t => source[i].HasTag(t));
				if (mixedTag == null)
				{
					result.Add(source[i]);
					i++;
				}
				else
				{
					// GetOrderedTag leaves i on the element's last line, so this increment moves
					// to the line after it.
					result.AddRange(GetOrderedTag(source, mixedTag, ref i));
					i++;
				}
			}
			return result;
		}

		private static List<string> FixNamespaces(List<string> source)
		{
			var result = new List<string>();
			int i = 0;
			while (i < source.Count)
			{
				if (!source[i].HasNamespaceToClean() &&
					!source[i].HasAbstractToClean())
				{
					result.Add(source[i]);
					i++;
				}
				else
				{
					// Same index contract as in OrderMixedValues: FixNamespace stops on the
					// element's last line.
					result.AddRange(FixNamespace(source, ref i));
					i++;
				}
			}
			return result;
		}

		/// <summary>
		/// Flattens each configured element into one line holding its start tag, its text with
		/// markup removed, and its end tag. For tag "title", '&lt;title
		/// lang="en"&gt;&lt;i&gt;A&lt;/i&gt; B&lt;/title&gt;' becomes '&lt;title lang="en"&gt;A
		/// B&lt;/title&gt;'.
		/// </summary>
		private static List<string> CleanTags(List<string> source, Configuration configuration)
		{
			var result = new List<string>();
			for (var i = 0; i < source.Count; i++)
			{
				var line = source[i];
				foreach (var tag in configuration.CleanTags)
				{
					var startTagOrg = "<" + tag;
					var endTagOrg = "</" + tag + ">";
					var cleanedStartTag = "";
					if (line.Contains(startTagOrg))
					{
						cleanedStartTag = startTagOrg.OutputTag(line);
						// OutputTag returns empty when the start tag is followed by other letters,
						// is self-closing or does not end on this line; this tag is then skipped
						// for the line.
						if (cleanedStartTag == string.Empty)
						{
							continue;
						}
					}
					if (line.Contains(startTagOrg) && line.Contains(endTagOrg))
					{
						line = cleanedStartTag + line.RemoveHtml().Trim() + endTagOrg;
					}
					else if (line.Contains(startTagOrg) && !line.Contains(endTagOrg))
					{
						// The element spans lines: following lines are joined onto this one, and i
						// advances past them so they are not added on their own. Nested starts of
						// the same tag are counted so only the matching end tag finishes the join.
						var countBegins = 0;
						while (i < source.Count - 1)
						{
							i++;
							var nextLine = source[i];
							if (nextLine.Contains(startTagOrg))
							{
								countBegins++;
								if (countBegins > 30)
								{
									throw new Exception(startTagOrg + " is nested more than 30 times. Please check the original xml file!");
								}
							}
							// Lines that are markup only and hold no end tag are left out of the
							// join.
							if (nextLine.Contains(endTagOrg) || !string.IsNullOrEmpty(nextLine.RemoveHtml().Trim()))
							{
								line = line + " " + nextLine.TrimStart();
								if (nextLine.Contains(endTagOrg))
								{
									if (countBegins == 0)
									{
										line = cleanedStartTag + line.RemoveHtml().Trim() + endTagOrg;
										break;
									}
									countBegins--;
								}
							}
						}
						// After a multi-line join, no other configured tag is tried on the joined
						// line.
						break;
					}
				}
				result.Add(line);
			}
			return result;
		}

		private static List<string> RemoveNamespaces(List<string> source)
		{
			var result = new List<string>();
			foreach (var line in source)
			{
				result.Add(line.RemoveAllNamespaces().RemoveNamespaceFromTag());
			}
			return result;
		}

		/// <summary>
		/// Replaces each CDATA section with its text, markup removed and '&amp;', '&lt;', '&gt;'
		/// escaped by RemoveHtml, keeping the text around it; a section spanning lines becomes one
		/// list entry with embedded line breaks. For '&lt;t&gt;&lt;![CDATA[a
		/// &lt;b&gt;x&lt;/b&gt;]]&gt;&lt;/t&gt;' the entry is '&lt;t&gt;a x&lt;/t&gt;' plus a line
		/// break. Only the first section on a line is opened; text after its end is copied as it
		/// is.
		/// </summary>
		private static List<string> CleanCdata(List<string> source)
		{
			var result = new List<string>();
			const string beginCdata = "<![CDATA[";
			const string endCdata = "]]>";
			int i = 0;
			while (i < source.Count)
			{
				var beginIndex = source[i].IndexOf(beginCdata, StringComparison.Ordinal);
				if (beginIndex > -1)
				{
					var line = source[i];
					var sb = new StringBuilder();
					if (beginIndex > 0)
					{
						sb.Append(line.Substring(0, beginIndex));
					}
					line = line.Substring(beginIndex + beginCdata.Length, line.Length - beginIndex - beginCdata.Length);
					var index = line.IndexOf(endCdata, StringComparison.Ordinal);
					if (index > -1)
					{
						var content = line.Substring(0, index);
						content = content.RemoveHtml();
						sb.Append(content);
						if (index < line.Length)
						{
							sb.AppendLine(line.Substring(index + endCdata.Length, line.Length - index - endCdata.Length));
						}
					}
					else
					{
						sb.AppendLine(line.RemoveHtml());
						// Lines inside the section that are empty after markup removal are
						// dropped, and tabs are removed from the text after the closing ']]>'.
						for (i++; i < source.Count; i++)
						{
							var nextLine = source[i];
							index = nextLine.IndexOf(endCdata, StringComparison.Ordinal);
							if (index > -1)
							{
								var content = nextLine.Substring(0, index);
								content = content.RemoveHtml();
								sb.Append(content);
								if (index >= nextLine.Length)
								{
									break;
								}
								sb.Append(nextLine.Substring(index + endCdata.Length, nextLine.Length - index - endCdata.Length).Replace("\t", ""));
								break;
							}
							nextLine = nextLine.RemoveHtml();
							if (!string.IsNullOrEmpty(nextLine))
							{
								sb.AppendLine(nextLine);
							}
						}
					}
					result.Add(sb.ToString());
					i++;
				}
				else
				{
					result.Add(source[i]);
					i++;
				}
			}
			return result;
		}

		/// <summary>
		/// Rewrites one element, starting at source[i], to use the correct prefix: "jats" for
		/// abstracts, or the prefix from GetCorrectNamespace. Leaves i on the element's last line.
		/// </summary>
		private static List<string> FixNamespace(List<string> source, ref int i)
		{
			var result = new List<string>();
			// Only an unprefixed '<program' start takes the branch that prefixes every tag in the
			// element; otherwise the existing wrong prefix is swapped.
			var inProgram = source[i].ToLower().Contains("<program");
			var wrongNameSpace = source[i].GetWrongNameSpace();
			var correctNamespace = source[i].HasAbstractToClean() ? "jats" : source[i].GetCorrectNamespace();
			if (inProgram)
			{
				result.Add(source[i].Replace("<program", "<" + correctNamespace + ":program"));
			}
			else
			{
				result.Add(source[i].RemoveAllNamespaces().Replace(wrongNameSpace, correctNamespace));
			}
			// An element closed on its first line needs no more lines, and i stays where it is.
			if (source[i].Contains("/>") || source[i].Contains("</" + wrongNameSpace))
			{
				return result;
			}
			while (true)
			{
				i++;
				if (inProgram)
				{
					if (source[i].Contains("</program"))
					{
						result.Add(source[i].Replace("</program", "</" + correctNamespace + ":program"));
						return result;
					}
					// Every tag name on the line, whether opening or closing, gets the correct
					// prefix; the same word in text or attributes keeps its form. The '/' is
					// stripped so that "<p>" and "</p>" give the same name once.
					var matches = Regex.Matches(source[i], @"(?<=<).*?(?=\s|>)");
					// With correctNamespace "fr", the line '<p>text</p>' becomes
					// '<fr:p>text</fr:p>'.
					var fixedLine = source[i];
					foreach (var match in matches.OfType<Match>().Select(m => m.Value.Replace("/", "")).Distinct())
					{
						var tag = match.Replace("<", "").Replace(">", "").Replace("/", "");
						fixedLine = Regex.Replace(fixedLine, @"(?<=</?)" + Regex.Escape(tag) + @"(?=[\s/>])", correctNamespace + ":" + tag);
					}
					result.Add(fixedLine);
				}
				else
				{
					// A closing tag whose name ends in "abstract" or "program" after ':', '_' or
					// '|' ends the element.
					if (Regex.IsMatch(source[i], @"</.*[:|_](abstract|program)>"))
					{
						result.Add(source[i].Replace(wrongNameSpace, correctNamespace));
						return result;
					}
					result.Add(source[i].Replace(wrongNameSpace, correctNamespace));
				}
			}
		}

		/// <summary>
		/// Rewrites one mixed-content element starting at source[i] so that nested elements of the
		/// same tag come first, then the other trimmed inner lines, then any closing lines and the
		/// end tag. With tag "mixed", the lines '&lt;mixed&gt;', 'text', '&lt;mixed a&gt;',
		/// 'inner', '&lt;/mixed&gt;', 'more', '&lt;/mixed&gt;' come out as '&lt;mixed&gt;',
		/// '&lt;mixed a&gt;', 'inner', '&lt;/mixed&gt;', 'text', 'more', '&lt;/mixed&gt;'. Leaves i
		/// on the last line consumed.
		/// </summary>
		private static List<string> GetOrderedTag(List<string> source, string tag, ref int i)
		{
			var orderedContent = new List<string>();
			var startTag = "<" + tag;
			var endTag = "</" + tag + ">";
			var tmpContent = new List<string>();
			var tmpEndContent = new List<string>();
			// True while the end tag still has to be appended; cleared when a kept line already
			// carries the element's end.
			var tmpEndTagClosed = true;

			orderedContent.Add(source[i]);
			if (source[i].ToLower().Contains(endTag) || source[i].HasTagClosed(tag))
			{
				return orderedContent;
			}
			while (true)
			{
				i++;
				string line;
				try
				{
					// Reading past the end of the list means the element never closed; the
					// exception is written to the console and rethrown.
					line = source[i].Trim();
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex);
					throw;
				}

				if (!line.Contains(startTag) && !line.Contains(endTag))
				{
					tmpContent.Add(line);
				}
				else if (line.StartsWith(startTag) && line.EndsWith("/>"))
				{
					tmpEndContent.Add(line);
					tmpEndTagClosed = false;
					break;
				}
				else if (line.HasTag(tag) && !line.Contains(endTag))
				{
					orderedContent.AddRange(GetOrderedTag(source, tag, ref i));
				}
				else if (line == endTag)
				{
					// The bare end tag line is not kept here; it is appended again after the
					// collected lines.
					break;
				}
				else if (line.EndsWith(endTag) && !line.StartsWith(endTag) && !line.StartsWith(startTag))
				{
					tmpEndContent.Add(source[i]);
					tmpEndTagClosed = false;
					break;
				}
				else if (line.StartsWith(startTag) && line.EndsWith(endTag))
				{
					tmpEndContent.Add(line);
					// A line holding both an inner end tag and the outer one closes this element
					// too.
					if (Regex.Matches(line, endTag).Count == 2)
					{
						tmpEndTagClosed = false;
						break;
					}
				}
				else
				{
					if (!line.HasTag(tag))
					{
						if (!line.EndsWith(endTag))
						{
							tmpContent.Add(line);
						}
					}
				}
			}
			orderedContent.AddRange(tmpContent);
			orderedContent.AddRange(tmpEndContent);
			if (tmpEndTagClosed)
			{
				orderedContent.Add(endTag);
			}
			return orderedContent;
		}
	}
}
