/*
 * String helpers shared by the cleansing passes: regex tests for tags, comments and doctypes,
 * markup stripping with entity escaping, namespace prefix rewriting for crossref-style XML, and
 * XDocument serialization that declares UTF-8. Each works on one line of text and returns a new
 * string or a bool. Tag names passed in are placed into regex patterns unescaped.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.IO;

namespace JALNOTIA.XmlFileSplitter
{
	public static class Extensions
	{
		/// <summary>
		/// "ab" centred in 6 is padded left to width 4 and right to 6, giving "  ab  "; a string
		/// longer than totalLength comes back unchanged.
		/// </summary>
		public static string CenterString(this string stringToCenter, int totalLength)
		{
			return stringToCenter.PadLeft(((totalLength - stringToCenter.Length) / 2) + stringToCenter.Length).PadRight(totalLength);
		}

		/// <summary>
		/// Removes CDATA markers and tags, then escapes. '&amp;' is escaped first so the '&amp;gt;'
		/// and '&amp;lt;' made next are not escaped again; "a&lt;b&gt;&amp;&lt;/b&gt;" gives
		/// "a&amp;amp;".
		/// </summary>
		public static string RemoveHtml(this string text)
		{
			text = text.Replace("<![CDATA[", "");
			text = Regex.Replace(text, @"<[^>]*>", String.Empty).Replace("]]>", "").Replace("&", "&amp;").Replace(">", "&gt;").Replace("<", "&lt;").Replace("\t", "");
			return text;
		}
		public static bool IsComment(this string line)
		{
			return Regex.IsMatch(line, @"<!--[\s\S\n]*?-->");
		}
		public static bool IsDoctype(this string line)
		{
			return Regex.IsMatch(line, @"<!DOCTYPE[\s\S\n]*?>");
		}

		/// <summary>
		/// Any '&lt;!--' on the line counts, whether or not it closes there.
		/// </summary>
		public static bool IsStartComment(this string line)
		{
			return Regex.IsMatch(line, @"<!--[\s\S\n]*?");
		}

		/// <summary>
		/// Matches by prefix: tag "title" also matches "&lt;titles&gt;" or "&lt;title-group&gt;".
		/// </summary>
		public static bool HasTag(this string line, string tag)
		{
			return Regex.IsMatch(line, "<" + tag + @"[\s\S\n]*?>");
		}

		public static bool HasTagClosed(this string line, string tag)
		{
			return Regex.IsMatch(line, "<" + tag + @"[\s\S\n]*?/>");
		}
		public static bool HasTag(this string line)
		{
			return Regex.IsMatch(line, @"<[^>]*>"); 
		}

		/// <summary>
		/// Every occurrence of the first matched start tag text is removed.
		/// </summary>
		public static string RemoveTag(this string line, string tag)
		{
			var match = Regex.Match(line, "<" + tag + @"[\s\S\n]*?>");
			if (match.Success)
			{
				line = line.Replace(match.Groups[0].Value, "");
			}
			return line;
		}

		/// <summary>
		/// True for any line containing '--&gt;'.
		/// </summary>
		public static bool IsEndComment(this string line)
		{
			return Regex.IsMatch(line, @"[\s\S\n]*?-->");
		}
		/// <summary>
		/// Returns the complete start tag, including attributes, beginning at tag. Returns empty if
		/// tag is not found, is followed by a character other than space or '&gt;', is self-closing,
		/// or does not close on this line.
		/// </summary>
		public static string OutputTag(this string tag, string line)
		{
			var index = line.IndexOf(tag, StringComparison.Ordinal);
			if (index < 0)
			{
				return "";
			}
			index += tag.Length;
			var sb = new StringBuilder();
			sb.Append(tag);
			if (index >= line.Length || line[index] != ' ' && line[index] != '>')
			{
				return string.Empty;
			}
			// For "<title" in '<title lang="en">x</title>', characters are copied up to the first
			// '>', giving '<title lang="en">'.
			while (line[index] != '>')
			{
				if (index + 1 >= line.Length || line[index] == '/' && line[index + 1] == '>')
				{
					return string.Empty;
				}
				sb.Append(line[index]);
				index++;
			}
			sb.Append(">");
			return sb.ToString();
		}

		/// <summary>
		/// When the line declares a namespace, each declared prefix of up to five characters is
		/// removed unless the line's own tag uses it, then xmlns attributes and "xlink:" go. For
		/// '&lt;fr:program xmlns:fr="..."&gt;' the prefix stays and the result is
		/// '&lt;fr:program&gt;'. Lines without "xmlns", or containing skiptag, get
		/// RemoveNamespaceFromTag instead.
		/// </summary>
		public static string RemoveAllNamespaces(this string line, string skiptag = null)
		{
			if (skiptag == null)
			{
				if (line.ToLower().Contains("xmlns"))
				{
					foreach (var enamespace in Regex.Matches(line, @"xmlns:(.{0,5})="))
					{
						var val = enamespace.ToString().Replace("xmlns:", "").Replace("=", "");
						if (!line.Trim().StartsWith("<" + val + ":"))
						{
							line = line.Replace(val + ":", "");
						}
					}
					line = Regex.Replace(line, @"\sxmlns[^""]+""[^""]+""", "");
					return line.Replace("xlink:", "");
				}
			}
			else if (line.ToLower().Contains("xmlns") && !line.Contains(skiptag))
			{
				foreach (var enamespace in Regex.Matches(line, @"xmlns:(.{0,5})="))
				{
					var val = enamespace.ToString().Replace("xmlns:", "").Replace("=", "");
					if (!line.Trim().StartsWith("<" + val + ":"))
					{
						line = line.Replace(val + ":", "");
					}
				}
				line = Regex.Replace(line, @"\sxmlns[^""]+""[^""]+""", "");
				return line.Replace("xlink:", "");
			}
			return line.RemoveNamespaceFromTag();
		}

		/// <summary>
		/// Each tag name containing ':' but not '://' has it turned into '_' everywhere on the
		/// line, so '&lt;jats:p&gt;x&lt;/jats:p&gt;' becomes '&lt;jats_p&gt;x&lt;/jats_p&gt;'.
		/// </summary>
		public static string RemoveNamespaceFromTag(this string line)
		{
			foreach (var match in Regex.Matches(line, @"(?<=<).*?(?=\s|>)"))
			{
				if (match.ToString().Contains(":") && !match.ToString().Contains("://"))
				{
					line = line.Replace(match.ToString(), match.ToString().Replace(":", "_"));
				}
			}
			return line;
		}

		/// <summary>
		/// True for an unprefixed '&lt;program', or for a program start tag with a short prefix
		/// before ':' or '_' other than fr, ai, ct or rel; closing tags and comments do not match.
		/// </summary>
		public static bool HasNamespaceToClean(this string line)
		{
			if (line.Contains("<program"))
			{
				return true;
			}
			return Regex.IsMatch(line.Trim(), @"<([^/|^(!--)])(.{0,5})[^>][:_]program[ >]") && Regex.IsMatch(line, @"^((?!<fr[:_]program)(?!<ai[:_]program)(?!<ct[:_]program)(?!<rel[:_]program).)*$");
		}

		/// <summary>
		/// Same shape for "abstract", but false when the line contains '&lt;jats', 'JATS:abstract'
		/// or 'JATS_abstract'.
		/// </summary>
		public static bool HasAbstractToClean(this string line)
		{
			return Regex.IsMatch(line.Trim(), @"<([^/|^(!--)])(.{0,5})[^>][:_]abstract[ >]") && Regex.IsMatch(line, @"^((?!<"+"jats|JATS[:_]abstract).)*$");
		}

		public static string GetWrongNameSpace(this string line)
		{
			// Takes the text of the trimmed line before the first ':' or '_' with '<' removed, so
			// indentation is not part of it. For "  <x:abstract>" this gives "x". The '|' inside
			// the brackets also counts as a separator.
			var wrongNamespace = Regex.Matches(line.Trim(), @"^.*?(?=[_|:])");
			if (wrongNamespace.Count != 0) 
			{
				return wrongNamespace[0].ToString().Replace("<", "");
			}
			return "";
		}

		/// <summary>
		/// Picks the prefix from the crossref schema location on the line, and returns null when
		/// none is present.
		/// </summary>
		public static string GetCorrectNamespace(this string line)
		{
			var lowerLine = line.ToLower();
			if (lowerLine.Contains("www.crossref.org/clinicaltrials.xsd"))
			{
				return "ct";
			}
			if (lowerLine.Contains("www.crossref.org/relations.xsd"))
			{
				return "rel";
			}
			if (lowerLine.Contains("www.crossref.org/accessindicators.xsd"))
			{
				return "ai";
			}
			if (lowerLine.Contains("www.crossref.org/fundref.xsd"))
			{
				return "fr";
			}
			return null;
		}

		/// <summary>
		/// A plain StringWriter reports UTF-16, so the subclass makes XDocument.Save write
		/// encoding="utf-8" in the declaration.
		/// </summary>
		public static string ToStringWithDeclaration(this XDocument doc)
		{
			if (doc == null)
			{
				throw new ArgumentNullException("doc");
			}
			var sb = new StringBuilder();
			using (TextWriter textWriter = new EncodingStringWriter(sb, Encoding.UTF8))
			{
				doc.Save(textWriter);
			}
			return sb.ToString();
		}

		private class EncodingStringWriter : StringWriter
		{
			public EncodingStringWriter(StringBuilder builder, Encoding encoding)
				: base(builder)
			{
				Encoding = encoding;
			}

			public override Encoding Encoding { get; }
		}
	}
}
