/*
 * Collects a run's timing log and its error messages, and writes them either to the console or to
 * files in the configured log folder. The constructor records the start time, prints a console
 * header when output is shown, and starts the log with the executing assembly's version, its file
 * time and the configuration's own log text. AddLogLine appends entries stamped with the span
 * since the previous entry. ShowErrors writes the collected errors to an .error file and renames a
 * single configured input file. End either shows errors and a footer and waits for Enter, or
 * appends the end time and writes the log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace JALNOTIA.XmlFileSplitter
{
	public class Report
	{
		/// <summary>
		/// Together with _processEnd this gives the elapsed time. _processEnd is only meaningful
		/// after End sets it.
		/// </summary>
		private readonly DateTime _processStart;
		private DateTime _processEnd;
		/// <summary>
		/// Start of the span for the next AddLogLine entry, which is initially the process start.
		/// </summary>
		private DateTime _previousEnd;
		/// <summary>
		/// Stays empty if the configuration gives no folder until End defaults it to "." for the
		/// log. ShowErrors uses it as is, and Path.Combine with an empty folder yields the bare
		/// file name, which also resolves against the current directory.
		/// </summary>
		private string _logFolder;
		private const int ConsoleWidth = 70;
		private readonly bool _showOutput;
		private readonly StringBuilder _log;
		/// <summary>
		/// Filled directly by Program, including SplitFile. Nothing is written until ShowErrors or
		/// End runs.
		/// </summary>
		public readonly List<string> Errors;

		public Report(Configuration configuration)
		{
			_log = new StringBuilder();
			_showOutput = configuration.ShowOutput;
			_logFolder = configuration.LogFolder;
			Errors = new List<string>();
			_processStart = DateTime.Now;
			_previousEnd = _processStart;
			_processEnd = DateTime.Now;
			if (_showOutput)
			{
				ShowHeader(configuration, _processStart);
			}
			_log.AppendLine("Log file for XmlFileSplitter.exe");
			// The build time shown is the last write time of the assembly file on disk.
			var assemblyBuilt = new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime;
			_log.AppendLine(String.Format("\r\nVersion: {0} ({1} - {2})", Assembly.GetExecutingAssembly().GetName().Version,
				assemblyBuilt.ToShortDateString(), assemblyBuilt.ToShortTimeString()));
			_log.Append(configuration.Log());
			// The start line is logged only in single-file mode. Folder runs get one AddLogLine
			// entry per processed file instead.
			if (!string.IsNullOrEmpty(configuration.XmlFile))
			{
				_log.AppendLine(string.Format("{0:HH:mm:ss} - Start splitting file {1}", DateTime.Now, new FileInfo(configuration.XmlFile).Name));
			}
		}

		internal void AddLogLine(string line)
		{
			// Each entry shows the span from the previous entry to now, e.g. '10:00:00 - 10:00:04
			// - a.xml processed', and then moves the span start forward.
			_log.AppendLine(string.Format("{0:HH:mm:ss} - {1:HH:mm:ss} - {2}", _previousEnd, DateTime.Now, line));
			_previousEnd = DateTime.Now;
		}

		private void AddLog(StringBuilder lines)
		{
			_log.Append(lines);
		}

		public void End(Configuration configuration)
		{
			_processEnd = DateTime.Now;
			if (_showOutput)
			{
				ShowErrors(configuration);
				ShowFooter();
				// With console output on, the run waits for a line of input, and no log file is
				// written.
				Console.ReadLine();
			}
			else
			{
				var builder = new StringBuilder();
				builder.AppendLine("");
				builder.AppendLine(string.Format("{0:HH:mm:ss} - End", DateTime.Now));
				builder.AppendLine("");
				builder.AppendLine("Elapsed time: " + ElapsedTime());
				builder.AppendLine("");
				AddLog(builder);
				if (string.IsNullOrEmpty(_logFolder))
				{
					_logFolder = ".";
				}
				// Folder runs name the log by a yyyyMMddHHmmss timestamp. A single file Orders.XML
				// gives app_orders.log, because the name is lowercased before '.xml' is removed.
				if (string.IsNullOrEmpty(configuration.XmlFile))
				{
					File.WriteAllText(Path.Combine(_logFolder, String.Format("{0:yyyyMMddHHmmss}.log", DateTime.Now)), _log.ToString());
				}
				else
				{
					File.WriteAllText(Path.Combine(_logFolder, "app_" +
						   new FileInfo(configuration.XmlFile).Name.ToLower().Replace(".xml", "") + ".log"),
						   _log.ToString());
				}
			}
		}

		/// <summary>
		/// Uses only the Hours, Minutes and Seconds components. For example, 1 h 5 min 3 s reads '1
		/// hours, 5 minutes and 3 seconds', and under an hour the hours part is left out.
		/// </summary>
		private string ElapsedTime()
		{
			var timeSpan = _processEnd - _processStart;
			return timeSpan.Hours != 0
				? String.Format("{0} hours, {1} minutes and {2} seconds", timeSpan.Hours, timeSpan.Minutes,
					timeSpan.Seconds)
				: String.Format("{0} minutes and {1} seconds", timeSpan.Minutes, timeSpan.Seconds);
		}

		/// <summary>
		/// Blanks the cursor's row across the whole window width, then returns the cursor to column
		/// 0 of that row.
		/// </summary>
		private static void ClearCurrentConsoleLine()
		{
			var currentLine = Console.CursorTop;
			Console.SetCursorPosition(0, Console.CursorTop);
			Console.Write(new string(' ', Console.WindowWidth));
			Console.SetCursorPosition(0, currentLine);
		}

		/// <summary>
		/// With console output on, the message overwrites row ypos. Otherwise it becomes a timed
		/// log entry.
		/// </summary>
		public void ShowMessage(int ypos, string message)
		{
			if (_showOutput)
			{
				Console.SetCursorPosition(0, ypos);
				ClearCurrentConsoleLine();
				Console.Write(message);
			}
			else
			{
				AddLogLine(message);
			}
		}

		private static void ShowHeader(Configuration configuration, DateTime startTime)
		{
			// The header begins at row 5. GetEntryAssembly can return null, in which case the
			// version text after 'Version: ' is empty.
			Console.CursorTop = 5;
			var version = string.Format("Version: {0}",
				Assembly.GetEntryAssembly()?.GetName().Version);
			Console.WriteLine(new string('=', ConsoleWidth));
			Console.WriteLine(Extensions.CenterString("JALNOTIA", ConsoleWidth));
			Console.WriteLine(Extensions.CenterString(configuration.ReportTitle, ConsoleWidth));
			Console.WriteLine(Extensions.CenterString("Xml file: " + configuration.XmlFile, ConsoleWidth));
			Console.WriteLine(Extensions.CenterString("Split tag: " + configuration.SplitTag, ConsoleWidth));
			Console.WriteLine(
				Extensions.CenterString(string.Format("Clean tags: {0}", configuration.CleanTags == null ? "" : string.Join(", ", configuration.CleanTags)), ConsoleWidth));
			Console.WriteLine(
				Extensions.CenterString(string.Format("Block size: {0}", configuration.BlockSize), ConsoleWidth));
			Console.WriteLine(Extensions.CenterString(version, ConsoleWidth));
			Console.WriteLine(new string('=', ConsoleWidth));
			Console.CursorLeft = 0;
			Console.CursorTop = Console.CursorTop + 2;
			Console.WriteLine("Start: {0:d-M-yyyy (H:mm)}", startTime);
			Console.CursorLeft = 0;
			Console.CursorTop = Console.CursorTop + 2;
			Console.WriteLine("Start splitting file {0}", Path.GetFileName(configuration.XmlFile));
		}

		private void ShowFooter()
		{
			Console.CursorLeft = 0;
			Console.CursorTop = Console.CursorTop + 2;
			Console.WriteLine("End: {0:d-M-yyyy (H:mm)}.", _processEnd);
			Console.CursorLeft = 0;
			Console.CursorTop = Console.CursorTop + 1;
			Console.WriteLine("Elapsed time: {0}.", ElapsedTime());
			Console.CursorLeft = 0;
			Console.CursorTop = Console.CursorTop + 2;
			Console.WriteLine(new string('=', ConsoleWidth));
			Console.WriteLine(Extensions.CenterString("End", ConsoleWidth));
			Console.WriteLine(new string('=', ConsoleWidth));
			Console.WriteLine("");
			Console.WriteLine("Press any key to close this window.");
		}

		/// <summary>
		/// Does nothing when no errors were collected. In single-file mode each call overwrites
		/// error_&lt;name&gt;.error with every error collected so far.
		/// </summary>
		public void ShowErrors(Configuration configuration)
		{
			if (Errors.Any())
			{
				if (_showOutput)
				{
					Console.WriteLine();
					Console.WriteLine("There were errors, please look at {0}\\{1}", _logFolder,
						string.IsNullOrEmpty(configuration.XmlFile)
							? "*.error"
							: "error_" + new FileInfo(configuration.XmlFile).Name.ToLower().Replace(".xml", "") + ".error");
					Console.WriteLine();
				}
				var builder = new StringBuilder();
				builder.AppendLine("Error report for XmlFileSplitter.exe");
				var assemblyBuilt = new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime;
				builder.AppendLine(String.Format("\r\nVersion: {0} ({1} - {2})", Assembly.GetExecutingAssembly().GetName().Version,
					assemblyBuilt.ToShortDateString(), assemblyBuilt.ToShortTimeString()));
				builder.Append(configuration.Log());
				builder.AppendLine("Errors:");
				builder.AppendLine("");
				foreach (var error in Errors)
				{
					builder.AppendLine(error);
				}
				if (string.IsNullOrEmpty(configuration.XmlFile))
				{
					File.WriteAllText(Path.Combine(_logFolder, String.Format("{0:yyyyMMddHHmmss}.error", DateTime.Now)), builder.ToString());
				}
				else
				{
					File.WriteAllText(Path.Combine(_logFolder, "error_" +
									   new FileInfo(configuration.XmlFile).Name.ToLower().Replace(".xml", "") + ".error"),
									   builder.ToString());
					// The input is renamed only if it still exists, since Main or CleanFile may
					// already have renamed it.
					if (File.Exists(configuration.XmlFile))
					{
						File.Move(configuration.XmlFile, configuration.XmlFile + ".error");
					}
				}
			}
		}
	}
}
