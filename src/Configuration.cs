/*
 * Builds the splitter's settings in two layers: the private constructor reads appSettings, then
 * the public constructor overrides them from command-line arguments of the form key=value and
 * validates the result with CheckParameters. Validation problems are collected as text in Errors
 * rather than thrown, so callers read Valid after construction and can print the messages. Log
 * renders the effective settings, showing the tag lists as configured rather than in the
 * namespace-adjusted form that CleanTags and OrderMixedValues return.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using System.IO;
using System.Linq;

namespace JALNOTIA.XmlFileSplitter
{
	public class Configuration
	{
		private readonly string[] _orderMixedValues;
		private readonly string[] _cleanTags;
		private const int DefaultBlockSize = 10000;
		/// <summary>
		/// Null means the setting was given nowhere; CheckParameters requires a value whenever
		/// XmlFolder is used.
		/// </summary>
		private readonly bool? _findFilesRecursive;

		// Minimum block size
		private const int MinBlockSize = 10;
		public string ReportTitle { get; }
		public string XmlFile { get; }
		public string XmlFolder { get; }
		public bool? FindFilesRecursive { get { return _findFilesRecursive; } }
		public string SplitTag { get; }
		public bool CleanCdata { get; }
		public bool FixCrossrefNamespaces { get; }
		public int BlockSize { get; }
		public bool IncludeXmlProlog { get; }
		public bool HasXmlProlog { get; set; }
		public bool ShowOutput { get; }
		public bool RemoveNamespaces { get; }
		public string LogFolder { get; private set; }
		public StringBuilder Errors { get; }
		/// <summary>
		/// When RemoveNamespaces is on, each tag has ':' turned into '_' so it matches lines
		/// already rewritten by RemoveNamespaceFromTag; for example "jats:title" becomes
		/// "jats_title". A new array is built on every read.
		/// </summary>
		public string[] CleanTags
		{
			get
			{
				if (RemoveNamespaces && _cleanTags != null)
				{
					return _cleanTags.Select(v => v.Replace(":", "_")).ToArray();
				}
				return _cleanTags;
			}
		}
		/// <summary>
		/// Raw values as configured, used by Log so the output shows what was typed.
		/// </summary>
		private string[] CleanTagsConfigured
		{
			get
			{
				return _cleanTags;
			}
		}
		/// <summary>
		/// Same ':' to '_' mapping as CleanTags, applied only when RemoveNamespaces is on.
		/// </summary>
		public string[] OrderMixedValues
		{
			get
			{
				if (RemoveNamespaces && _orderMixedValues != null)
				{
					return _orderMixedValues.Select(v => v.Replace(":", "_")).ToArray();
				}
				return _orderMixedValues;
			}
		}
		private string[] OrderMixedValuesConfigured
		{
			get
			{
				return _orderMixedValues;
			}
		}
		public bool RemoveOriginalFiles { get; }

		/// <summary>
		/// Reads defaults from appSettings. It runs only through the public constructor, which also
		/// creates Errors.
		/// </summary>
		private Configuration()
		{
			CleanCdata = false;
			ReportTitle = "Split XML file";
			XmlFile = ConfigurationManager.AppSettings["XmlFile"];
			XmlFolder = ConfigurationManager.AppSettings["XmlFolder"];
			_findFilesRecursive = null;
			IncludeXmlProlog = true;
			RemoveOriginalFiles = false;

			if (ConfigurationManager.AppSettings["FindFilesRecursive"] != null)
			{
				bool result;
				// A present but unparsable value gives false, not null, so the XmlFolder check in
				// CheckParameters still passes.
				_findFilesRecursive = bool.TryParse(ConfigurationManager.AppSettings["FindFilesRecursive"], out result) && result;
			}
			SplitTag = ConfigurationManager.AppSettings["SplitTag"];
			if (ConfigurationManager.AppSettings["CleanTags"] != null)
			{
				_cleanTags = ConfigurationManager.AppSettings["CleanTags"].Split(',');
			}
			if (ConfigurationManager.AppSettings["BlockSize"] != null)
			{
				int blockSize;
				// An unparsable appSettings value falls back to 10000 silently, unlike the
				// command-line form, which gives -1 and an error.
				BlockSize = int.TryParse(ConfigurationManager.AppSettings["BlockSize"], out blockSize) ? blockSize : DefaultBlockSize;
			}
			else
			{
				BlockSize = DefaultBlockSize;
			}
			if (ConfigurationManager.AppSettings["clean_cdata"] != null)
			{
				if (ConfigurationManager.AppSettings["clean_cdata"].ToLower() == "true")
				{
					CleanCdata = true;
				}
			}
			LogFolder = ConfigurationManager.AppSettings["LogFolder"];
			ShowOutput = false;
			// These flags are on only for the text "true" in any letter case; any other value, or
			// none, leaves them false.
			RemoveNamespaces = ConfigurationManager.AppSettings["remove_namespaces"] != null && ConfigurationManager.AppSettings["remove_namespaces"].ToLower() == "true";
			FixCrossrefNamespaces = ConfigurationManager.AppSettings["fix_crossref_namespaces"] != null && ConfigurationManager.AppSettings["fix_crossref_namespaces"].ToLower() == "true";
			if (ConfigurationManager.AppSettings["OrderMixedValues"] != null)
			{
				_orderMixedValues = ConfigurationManager.AppSettings["OrderMixedValues"].Split(',');
			}
			// Ends up false unless the setting is "true" in any letter case, replacing the true
			// assigned above.
			IncludeXmlProlog = ConfigurationManager.AppSettings["include_xml_prolog"] != null && ConfigurationManager.AppSettings["include_xml_prolog"].ToLower() == "true";
			RemoveOriginalFiles = ConfigurationManager.AppSettings["remove_original_files"] != null && ConfigurationManager.AppSettings["remove_original_files"].ToLower() == "true";
		}

		/// <summary>
		/// Each argument is split on '='. A single part can only enable showoutput, two parts set a
		/// setting, and anything with more than one '=' (such as xmlfile=a=b) or an unknown key is
		/// ignored. Keys match in any case; values keep their case.
		/// </summary>
		public Configuration(IEnumerable<string> args)
			: this()
		{
			// Must exist before CheckParameters, which appends to it.
			Errors = new StringBuilder();
			foreach (var s in args)
			{
				var paramSplit = s.Split('=');
				if (paramSplit.Length == 1)
				{
					if (paramSplit[0].ToLower() == "showoutput")
					{
						ShowOutput = true;
					}
				}
				if (paramSplit.Length == 2)
				{
					switch (paramSplit[0].ToLower())
					{
						case "xmlfile":
							XmlFile = paramSplit[1];
							break;
						case "xmlfolder":
							XmlFolder = paramSplit[1];
							break;
						case "findfilesrecursive":
							_findFilesRecursive = paramSplit[1].ToLower() == "true";
							break;
						case "splittag":
							SplitTag = paramSplit[1];
							break;
						case "cleantags":
							_cleanTags = paramSplit[1].Split(',');
							break;
						case "blocksize":
							int size;
							// -1 marks an unparsable number; CheckParameters turns it into an
							// error message when SplitTag is set.
							BlockSize = int.TryParse(paramSplit[1], out size) ? size : -1;
							break;
						case "logfolder":
							LogFolder = paramSplit[1];
							break;
						case "clean_cdata":
							CleanCdata = paramSplit[1].ToLower() == "true";
							break;
						case "remove_namespaces":
							RemoveNamespaces = paramSplit[1].ToLower() == "true";
							break;
						case "fix_crossref_namespaces":
							FixCrossrefNamespaces = paramSplit[1].ToLower() == "true";
							break;
						case "ordermixedvalues":
							_orderMixedValues = paramSplit[1].Split(',');
							break;
						case "include_xml_prolog":
							IncludeXmlProlog = paramSplit[1].ToLower() == "true";
							break;
						case "remove_original_files":
							RemoveOriginalFiles = paramSplit[1].ToLower() == "true";
							break;
					}
				}
			}

			CheckParameters();
		}

		/// <summary>
		/// Meaningful only after the public constructor has run CheckParameters.
		/// </summary>
		public bool Valid
		{
			get { return Errors.Length == 0; }
		}

		public StringBuilder Log()
		{
			var sb = new StringBuilder();
			const string no = "Not set";

			sb.AppendLine();
			sb.AppendLine("Configuration:");
			sb.AppendLine();
			if (!string.IsNullOrEmpty(XmlFile))
			{
				sb.AppendLine("XmlFile                    : " + XmlFile);
			}
			if (!string.IsNullOrEmpty(XmlFolder))
			{
				sb.AppendLine("XmlFolder                  : " + XmlFolder);
			}
			sb.AppendLine("FindFilesRecursive         : " + (FindFilesRecursive == true ? "true" : FindFilesRecursive == false ? "false" : no));
			sb.AppendLine("SplitTag                   : " + (string.IsNullOrEmpty(SplitTag) ? no : SplitTag));
			// Emptiness is tested on the adjusted list, which has the same length as the raw one
			// that is printed.
			if (CleanTags == null || CleanTags.Length == 0)
			{
				sb.AppendLine("CleanTags                  : Not set");
			}
			else
			{
				sb.AppendLine("CleanTags                  : " + string.Join(", ", CleanTagsConfigured));
			}
			// Block size matters only when a split tag is set, so its value is not printed
			// otherwise.
			sb.AppendLine("BlockSize                  : " +
											(string.IsNullOrEmpty(SplitTag)
												? "Not used when splittag is not set"
												: BlockSize.ToString()));

			sb.AppendLine("Clean_cdata                : " + (CleanCdata ? "true" : "false"));
			sb.AppendLine("Remove_namespaces          : " + (RemoveNamespaces ? "true" : "false"));
			sb.AppendLine("Fix_crossref_namespaces    : " + (FixCrossrefNamespaces ? "true" : "false"));
			if (OrderMixedValues == null || OrderMixedValues.Length == 0)
			{
				sb.AppendLine("OrderMixedValues           : " + no);
			}
			else
			{
				sb.AppendLine("OrderMixedValues           : " + string.Join(", ", OrderMixedValuesConfigured));
			}
			sb.AppendLine("Include_xml_prolog         : " + (IncludeXmlProlog ? "true" : "false"));
			sb.AppendLine("Remove_original_files      : " + (RemoveOriginalFiles ? "true" : "false"));
			sb.AppendLine();
			return sb;
		}

		/// <summary>
		/// The log folder is defaulted and created before any validation, so it exists even when
		/// the configuration is invalid.
		/// </summary>
		private void CheckParameters()
		{
			if (string.IsNullOrEmpty(LogFolder))
			{
				LogFolder = Environment.CurrentDirectory;
			}
			if (!Directory.Exists(LogFolder))
			{
				Directory.CreateDirectory(LogFolder);
			}

			if (string.IsNullOrEmpty(XmlFile) &&
				string.IsNullOrEmpty(XmlFolder))
			{
				Errors.AppendLine("The XML file/folder cannot be empty. Please provide the path to the XML file or XML folder.");
				// Later checks assume exactly one of file or folder is set, so they are skipped
				// here.
				return;
			}

			if (!string.IsNullOrEmpty(XmlFile) &&
			    !string.IsNullOrEmpty(XmlFolder))
			{
				Errors.AppendLine("The XML file/folder cannot be used together. Please provide XML file or XML folder.");
				return;
			}

			if (!string.IsNullOrEmpty(XmlFolder))
			{
				if (!FindFilesRecursive.HasValue)
				{
					Errors.AppendLine("You must provide a value (true/false) for the FindFilesRecursive parameter if you used the XmlFolder parameter.");
				}
			}

			if (!string.IsNullOrEmpty(XmlFile) &&
				!File.Exists(XmlFile))
			{
				Errors.AppendLine("The XML File does not exist.");
			}
			
			if (!string.IsNullOrEmpty(XmlFolder) &&
				!Directory.Exists(XmlFolder))
			{
				Errors.AppendLine("The XML Folder does not exist.");
			}
			// For example, splittag set with blocksize=abc gives -1 and the integer message, while
			// blocksize=5 gives "The block size (5) can not be less than 10."
			if (!string.IsNullOrEmpty(SplitTag))
			{
				if (BlockSize == -1)
				{
					Errors.AppendLine("The block size parameter must be an integer value.");
				}
				// -1 is reported above; any other value below MinBlockSize, negative ones too, is
				// too small.
				if (BlockSize != -1 && BlockSize < MinBlockSize)
				{
					Errors.AppendLine(string.Format("The block size ({0}) can not be less than {1}.",
						BlockSize, MinBlockSize));
				}
			}
		}
	}
}
