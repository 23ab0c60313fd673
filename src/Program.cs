/*
 * Splits or rewrites XML files named by the command line, either one file or every *.xml file in a
 * folder. Main builds a Configuration and a shared Report, then picks a mode for each file. With
 * no split tag, CleanFile reparses the whole file, runs DataCleansing.Clean over its lines and
 * writes the result back. With a split tag, SplitFile streams the file line by line, keeps the
 * header and the closing tags it needs, and hands each block of records to SaveFile, which wraps
 * the block in that header and footer and writes a numbered part file. Outcomes and errors go to
 * the Report, which Main closes with End.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace JALNOTIA.XmlFileSplitter
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // An invalid configuration stops the run before any file is touched. Its errors are
            // written through ShowErrors, and End is never reached, so no log file is written.
            var configuration = new Configuration(args);
            var report = new Report(configuration);
            if (!configuration.Valid)
            {
                report.Errors.Add(configuration.Errors.ToString());
                report.ShowErrors(configuration);
                return;
            }
            try
            {
                // A single named file takes precedence over the folder. An empty split tag selects
                // cleaning instead of splitting.
                if (!string.IsNullOrEmpty(configuration.XmlFile))
                {
                    if (string.IsNullOrEmpty(configuration.SplitTag))
                    {
                        var errorMessage = CleanFile(configuration.XmlFile, configuration);
                        if (string.IsNullOrEmpty(errorMessage))
                        {
                            report.AddLogLine(configuration.XmlFile + " processed");
                        }
                        else
                        {
                            report.Errors.Add(errorMessage);
                            // On a failed clean the source is set aside with an .error suffix, so
                            // it no longer carries the .xml extension that the folder search
                            // matches.
                            File.Move(configuration.XmlFile, configuration.XmlFile + ".error");
                        }
                    }
                    else
                    {
                        // Part files are written next to the source. The source is removed or
                        // renamed only when every block was saved, so a failed split leaves it in
                        // place for the final ShowErrors call to rename.
                        if (SplitFile(configuration.XmlFile, configuration.SplitTag, configuration.BlockSize, configuration,
                            report))
                        {
                            if (configuration.RemoveOriginalFiles)
                            {
                                File.Delete(configuration.XmlFile);
                            }
                            else
                            {
                                File.Move(configuration.XmlFile, configuration.XmlFile + ".split");
                            }
                        }
                    }
                }
                else
                {
                    // FindFilesRecursive is nullable, and only an explicit true searches
                    // subfolders. The list is taken before the loop starts, so part files written
                    // during the loop (base.001.xml and so on) are not picked up in this run.
                    var xmlFiles = Directory.GetFiles(configuration.XmlFolder, "*.xml",
                        configuration.FindFilesRecursive.HasValue && configuration.FindFilesRecursive.Value
                            ? SearchOption.AllDirectories
                            : SearchOption.TopDirectoryOnly);
                    foreach (var spFile in xmlFiles)
                    {
                        if (string.IsNullOrEmpty(configuration.SplitTag))
                        {
                            var errorMessage = CleanFile(spFile, configuration);
                            if (string.IsNullOrEmpty(errorMessage))
                            {
                                report.AddLogLine(spFile + " processed");
                            }
                            else
                            {
                                report.Errors.Add(errorMessage);
                                File.Move(spFile, spFile + ".error");
                            }
                            continue;
                        }
                        if (SplitFile(spFile, configuration.SplitTag, configuration.BlockSize, configuration, report))
                        {
                            if (configuration.RemoveOriginalFiles)
                            {
                                File.Delete(spFile);
                            }
                            else
                            {
                                File.Move(spFile, spFile + ".split");
                            }
                            report.AddLogLine(spFile + " processed");
                        }
                        else
                        {
                            report.AddLogLine(spFile + " error");
                            // A failed split is renamed here, because ShowErrors only renames the
                            // single configured file and does nothing to files found in a folder.
                            File.Move(spFile, spFile + ".error");
                        }
                    }
                }
            }
            catch (OutOfMemoryException)
            {
                ShowOutOfMemoryError(report);
            }
            catch (Exception ex)
            {
                ShowProcessError(ex, report);
            }
            // Errors from either branch are written here. End then either writes the log, or, with
            // console output on, shows the errors again and waits for input.
            if (report.Errors.Any())
            {
                report.ShowErrors(configuration);
            }
            report.End(configuration);
        }

        /// <summary>
        /// Returns an empty string on success or an error message on failure. The text is parsed
        /// and reserialized before cleaning, so DataCleansing.Clean sees XDocument's formatting
        /// split on Environment.NewLine, not the file's own line layout.
        /// </summary>
        private static string CleanFile(string file, Configuration configuration)
        {
            var content = File.ReadAllText(file);
            // Any occurrence of <?xml counts here, whereas SplitFile checks the first line for one
            // exact declaration. Either this flag or IncludeXmlProlog makes the output carry a
            // declaration.
            configuration.HasXmlProlog = content.Contains("<?xml");
            try
            {
                var xDoc = XDocument.Parse(content);
                content = configuration.IncludeXmlProlog || configuration.HasXmlProlog ? xDoc.ToStringWithDeclaration() : xDoc.ToString();
                var lines = new List<string>(content.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
                lines = DataCleansing.Clean(lines, configuration);
                var newContent = new StringBuilder();
                foreach (var line in lines)
                {
                    newContent.AppendLine(line);
                }
                // The cleaned text is parsed only as a check. An XmlException here returns before
                // the source file is deleted or renamed.
                XDocument.Parse(newContent.ToString());
                if (configuration.RemoveOriginalFiles)
                {
                    File.Delete(file);
                }
                else
                {
                    // The original is kept as file.split, and the cleaned lines are then written
                    // under the original name.
                    File.Move(file, file + ".split");
                }
                File.WriteAllLines(file, lines);
            }
            catch (XmlException)
            {
                return file + " is not well structured XML.";
            }
            catch (Exception ex)
            {
                return "error occured in " + file + ": " + ex.Message;
            }
            return string.Empty;
        }

        /// <summary>
        /// Line-based split: assumes each record start tag, end tag and header element sits on its
        /// own line. Returns false when the record tag is not found in the first 100 header lines
        /// or a block fails to parse.
        /// </summary>
        private static bool SplitFile(string file, string recordTag, int blockSize, Configuration configuration, Report report)
        {
            // recordCount is the 1-based number of the record within the current block, with 0
            // meaning the next record line starts a new block. fileCount stays -1 while header
            // lines are read, then numbers blocks from 0.
            var recordCount = 0;
            var fileCount = -1;
            // A record start is either the tag followed by a space (so it has attributes) or the
            // bare tag closed with '>'. The end tag must equal a whole trimmed line.
            var startTag = "<" + recordTag + " ";
            var endTag = "</" + recordTag + ">";
            var builder = new StringBuilder();
            var content = new List<string>();
            var footer = new List<string>();

            var baseFileName = Path.GetFileNameWithoutExtension(file);
            var outDir = new FileInfo(file).DirectoryName;
            var headerCounter = 0;
            // Parts left from an earlier split with the same base name are deleted first, so they
            // are not mixed with the new ones.
            DeleteFiles(outDir, baseFileName);

            using (var sr = new StreamReader(file))
            {
                Encoding encoding = sr.CurrentEncoding;

                var firstline = true;
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (firstline)
                    {
                        // Only this exact declaration, with lowercase utf-8 and double quotes,
                        // sets HasXmlProlog. SaveFile adds a declaration when this flag or
                        // IncludeXmlProlog is set.
                        configuration.HasXmlProlog = line.Contains(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                        firstline = false;
                    }

                    // Tabs and encoded carriage returns become spaces and the line is trimmed, so
                    // the tag comparisons below work on bare text. For example, an indented
                    // </item> line becomes exactly '</item>'.
                    line = line.Replace("\t", " ").Replace("&#13;", " ").Trim();

                    if (line.IsComment())
                    {
                        //just continue
                        continue;
                    }
                    // When a comment opens on this line, lines are consumed up to and including
                    // the one for which IsEndComment holds, or to the end of the stream. None of
                    // these lines reach the header or the content.
                    if (line.IsStartComment())
                    {
                        do
                        {
                            line = sr.ReadLine();
                        } while (line != null && !line.IsEndComment());
                        continue;
                    }

                    // Until the first record start is seen, every line is header. It is appended
                    // to builder and repeated at the top of each part file.
                    if (fileCount == -1 && !line.StartsWith(startTag) && !line.StartsWith(startTag.Trim() + ">"))
                    {
                        builder.AppendLine(line);
                        //check if we need to remember the tag to close root tag
                        if (line.Trim().StartsWith("<") &&
                            !line.IsDoctype() &&
                             !line.Trim().StartsWith("<?xml"))
                        {
                            // The regex takes the text before the first whitespace, so '<root
                            // xmlns="x">' gives '<root', stored as '</root>'. A line with no
                            // whitespace, such as '<root>', does not match and becomes '</root>'
                            // by replacing '<'.
                            var m = Regex.Match(line, @"^.*?(?=\s)");
                            if (!line.Contains("</") && !line.EndsWith("/>"))
                            {
                                footer.Add(m.Length > 0 ? m.ToString().Replace("<", "</") + ">" : line.Replace("<", "</"));
                            }
                            else if (line.StartsWith("</"))
                            {
                                // A header element closed on a later line needs no footer tag.
                                footer.Remove(line);
                            }
                        }
                        headerCounter++;
                        if (headerCounter > 100)
                        {
                            ShowTagNotFoundError(recordTag, report);
                            report.ShowErrors(configuration);
                            return false;
                        }
                        continue;
                    }

                    // The first record line of a block advances the block number and empties
                    // content, which still holds the previous block after a save.
                    if (recordCount == 0)
                    {
                        //At the start of a new block
                        fileCount++;
                        content.Clear();
                        recordCount++;
                    }
                    // Lines equal to a remembered closing tag, such as '</root>', are left out so
                    // that the footer alone closes each part. Blank lines are dropped too.
                    if (!footer.Contains(line) && line.Trim().Length > 0)
                    {
                        content.Add(line);
                    }
                    // With blockSize 3: the first record starts recordCount at 1, its end tag
                    // raises it to 2, the second end tag to 3, and the third end tag finds 3 == 3,
                    // saves the part and resets to 0. A blockSize of 0 or less never equals the
                    // count, so all records reach the final save.
                    if (line == endTag)
                    {
                        if (recordCount == blockSize)
                        {
                            var errorMessage = SaveFile(builder, content, footer, outDir, baseFileName, fileCount, encoding, configuration);
                            if (!string.IsNullOrEmpty(errorMessage))
                            {
                                report.Errors.Add(errorMessage);
                                // A failed block stops the split with earlier parts already on
                                // disk, and the source is not deleted.
                                return false;
                            }
                            recordCount = 0;
                        }
                        else
                        {
                            recordCount++;
                        }
                    }
                }

                // Records after the last full block, or all records when there are fewer than
                // blockSize, are saved as the last part.
                if (content.Count > 0)
                {
                    var errorMessage = SaveFile(builder, content, footer, outDir, baseFileName, fileCount,
                        encoding, configuration);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        if (configuration.ShowOutput)
                        {
                            Console.WriteLine("Error splitting file {0}", Path.GetFileName(file));
                        }
                        report.Errors.Add(errorMessage);
                        return false;
                    }
                }
            }
            if (configuration.ShowOutput)
            {
                Console.WriteLine("End splitting file {0}", Path.GetFileName(file));
            }
            return true;
        }

        /// <summary>
        /// Deletes base.001.xml, base.002.xml and so on in order, stopping at the first number with
        /// no file, so a gap leaves any higher-numbered parts in place.
        /// </summary>
        private static void DeleteFiles(string outDir, string baseFileName)
        {
            var count = 1;
            var spFileName = GetFileName(outDir, baseFileName, count);
            while (File.Exists(spFileName))
            {
                File.Delete(spFileName);
                count++;
                spFileName = GetFileName(outDir, baseFileName, count);
            }
        }

        /// <summary>
        /// Joins the header, the cleaned records and the footer, then parses the result both to
        /// check it and to reformat it. The output goes to base.NNN.xml using sequence+1. Returns
        /// an empty string on success, or a message, in which case nothing is written.
        /// </summary>
        private static string SaveFile(StringBuilder header, List<string> content, List<string> footer, string outDir,
            string baseFileName, int sequence, Encoding encoding, Configuration configuration)
        {
            content = DataCleansing.Clean(content, configuration);

            var builder = new StringBuilder();
            foreach (var record in content)
            {
                builder.AppendLine(record);
            }
            // Footer tags are prepended one by one, so they come out in reverse order of opening.
            // For example, footer ['</root>', '</items>'] gives '</items>' then '</root>', which
            // closes the innermost element first.
            var endContent = "";
            foreach (var line in footer)
            {
                endContent = line + "\r\n" + endContent;
            }

            var xmlContent = string.Format("{0}{1}{2}", header, builder, endContent);
            // Block numbers start at 0 in SplitFile, so the first part is numbered 001, which is
            // where DeleteFiles starts.
            sequence++;
            var spFileName = GetFileName(outDir, baseFileName, sequence);
            try
            {
                var xDoc = XDocument.Parse(xmlContent);
                xmlContent = configuration.IncludeXmlProlog || configuration.HasXmlProlog ? xDoc.ToStringWithDeclaration() : xDoc.ToString();
            }
            catch (XmlException)
            {
                return spFileName + " is not well structured XML.";
            }

            if (configuration.ShowOutput)
            {
                Console.CursorLeft = 0;
                Console.WriteLine("Saving file: {0}", string.Format("{0}.{1:000}.xml", baseFileName,
                    sequence));
            }
            // Writes with the reader's encoding as taken before its first read, UTF-8, which matches
            // the utf-8 declaration that ToStringWithDeclaration writes.
            using (var outputFile = new StreamWriter(spFileName, false, encoding))
            {
                outputFile.Write(xmlContent);
                outputFile.Close();
            }
            return string.Empty;
        }

        /// <summary>
        /// The :000 format pads to three digits, so sequence 7 gives base.007.xml. From 1000 on,
        /// the number simply grows to four digits.
        /// </summary>
        private static string GetFileName(string outDir, string baseFileName, int sequence)
        {
            return Path.Combine(outDir, string.Format("{0}.{1:000}.xml", baseFileName,
                sequence));
        }

        private static void ShowTagNotFoundError(String tag, Report report)
        {
            report.Errors.Add("The XML file does not contain the tag " + tag + ".");
        }

        /// <summary>
        /// The full exception text, including its stack trace, is added to the error report after a
        /// general message.
        /// </summary>
        private static void ShowProcessError(Exception ex, Report report)
        {
            report.Errors.Add("Error occured during the file splitting.");
            report.Errors.Add(ex.ToString());
        }

        private static void ShowOutOfMemoryError(Report report)
        {
            report.Errors.Add("Out of memory; please try again with smaller blocksize.");
        }
    }
}
