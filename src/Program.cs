/*
 * Attaches to a .NET process given on the command line and dumps its exceptions through Mdbg, with
 * thread include and exclude patterns taken from the "i" and "e" arguments. Without a positive
 * process id it prints usage, lists processes and exits with code 1. Errors go to
 * Output.HandleException, and the debugger is disposed both in finally and on CTRL-C.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using Stackdump.Common;
namespace ExceptionTrace
{
	public class ExceptionTrace
	{
		public static readonly string[] AcceptedArguments = new string[] {
			"e",
			"i"
		};
		/// <summary>
		/// Static so the CTRL-C handler can reach the same instance Main created.
		/// </summary>
		private static Mdbg _debugger;
		private static ArgumentParser _arguments;
		static void Main (string[] args)
		{
			try {
				_arguments = new ArgumentParser (AcceptedArguments, args);
				if (_arguments.ProcessId <= 0) {
					PrintUsage ();
					Console.Out.WriteLine ("Active .Net processes for current user:");
					ProcessInspector.ListProcesses ();
					Environment.Exit (1);
				}
				Console.Out.WriteLine ("ExceptionTrace attaching as a debugger, use CTRL-C to exit");
				Console.CancelKeyPress += Console_CancelKeyPress;
				_debugger = new Mdbg (_arguments.ProcessId);
				// Both filter arrays are assigned before DumpExceptions is called.
				_debugger.IncludeRegexs = GenerateRegexs (_arguments.GetArgument ("i"));
				_debugger.ExcludeRegexs = GenerateRegexs (_arguments.GetArgument ("e"));
				_debugger.DumpExceptions ();                    
			} catch (Exception ex) {
				Console.Out.WriteLine ("-");
				Output.HandleException (ex, "ExceptionTrace.exe", _arguments, PrintUsage);                    
			} finally {
				// Null when an error occurred before or during the Mdbg construction.
				if (_debugger != null) {
					_debugger.Dispose ();
				}
			}
		}
		private static Regex[] GenerateRegexs (string[] inputs)
		{
			ArrayList list = new ArrayList ();
			foreach (string rawRegex in inputs) {
				// Singleline lets '.' also match newlines.
				list.Add (new Regex (rawRegex, RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant));
			}
			// An empty input gives an empty array rather than null.
			return (Regex[])list.ToArray (typeof(Regex));
		}
		private static void Console_CancelKeyPress (object sender, ConsoleCancelEventArgs e)
		{
			if (_debugger != null) {
				_debugger.Dispose ();
			}
		}
		private static void PrintUsage ()
		{
			Console.Out.Write ("ExceptionTrace");
			Console.Out.WriteLine (" for .Net 4 on x64 architecture");
			Console.Out.WriteLine ("Usage:");
			Console.Out.WriteLine ("ExceptionTrace [/i:<regular expresion to include threads with>] [/e:<regular expresion to exclude threads with>] <process id>");
			Console.Out.WriteLine ("Remarks:");
			Console.Out.WriteLine ("Exception trace will attach itself as an debugger and going to write information to the console for each generated exception; this can cause that the traced application can be very slow!");
		}
	}
}
