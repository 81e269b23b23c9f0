/*
 * Attaches to a running .NET process over EventPipe and prints each thrown exception with its call
 * stack, filtered by include and exclude regular expressions. ArgumentParser keeps the raw
 * arguments, so GetArgument can gather every value of a repeated switch. An Mdbg starts its
 * session when constructed, and DumpExceptions then processes events until the session stops.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Text.RegularExpressions;
using Microsoft.Diagnostics.NETCore.Client;
using Microsoft.Diagnostics.Tracing.Etlx;
using Microsoft.Diagnostics.Tracing.Parsers.Clr;
using Keywords = Microsoft.Diagnostics.Tracing.Parsers.ClrTraceEventParser.Keywords;
namespace Stackdump.Common
{
	public class ArgumentParser
	{
		private string[] _args;
		public int ProcessId;
		public ArgumentParser (string[] accepted, string[] args)
		{
			foreach (string arg in args) {
				// Any argument without a leading slash is the process id, so the last one wins. A
				// switch is checked by the text between the slash and the first colon.
				if (!arg.StartsWith ("/")) {
					ProcessId = int.Parse (arg);
				} else if (Array.IndexOf (accepted, arg.Split (':')[0].Substring (1)) < 0) {
					throw new ArgumentException ("Unknown argument " + arg);
				}
			}
			_args = args;
		}
		public string[] GetArgument (string name)
		{
			ArrayList values = new ArrayList ();
			foreach (string arg in _args) {
				if (arg.StartsWith ("/" + name + ":")) {
					// Skips the slash, name and colon: "/i:Operation" with name "i" gives
					// Substring(3), "Operation".
					values.Add (arg.Substring (name.Length + 2));
				}
			}
			return (string[])values.ToArray (typeof(string));
		}
	}
	public static class Output
	{
		public static void HandleException (Exception ex, string programName, ArgumentParser arguments, Action printUsage)
		{
			Console.Out.WriteLine (programName + ": " + ex.Message);
			// Usage is shown when parsing never finished (arguments is null) or when the arguments
			// were rejected.
			if (arguments == null || ex is ArgumentException) {
				printUsage ();
			}
			Environment.Exit (1);
		}
	}
	public static class ProcessInspector
	{
		public static void ListProcesses ()
		{
			foreach (int id in DiagnosticsClient.GetPublishedProcesses ()) {
				try {
					// Processes that exit before the lookup throw and are skipped.
					Console.Out.WriteLine (id + " " + Process.GetProcessById (id).ProcessName);
				} catch (SystemException) {
				}
			}
		}
	}
	public class Mdbg : IDisposable
	{
		public Regex[] IncludeRegexs;
		public Regex[] ExcludeRegexs;
		private DiagnosticsClient _client;
		private EventPipeSession _session;
		public Mdbg (int processId)
		{
			_client = new DiagnosticsClient (processId);
			// Jit and Loader events, together with rundown, let the trace log turn stack addresses
			// into method names.
			_session = _client.StartEventPipeSession (new EventPipeProvider ("Microsoft-Windows-DotNETRuntime", EventLevel.Informational, (long)(Keywords.Exception | Keywords.Jit | Keywords.Loader)), false);
		}
		public void DumpExceptions ()
		{
			using (TraceLogEventSource source = TraceLog.CreateFromEventPipeSession (_session, TraceLog.EventPipeRundownConfiguration.Enable (_client))) {
				source.Clr.ExceptionStart += WriteException;
				source.Process ();
			}
		}
		private void WriteException (ExceptionTraceData data)
		{
			string text = data.ThreadID + " " + data.ExceptionType + ": " + data.ExceptionMessage + "\n";
			for (TraceCallStack frame = data.CallStack (); frame != null; frame = frame.Caller) {
				text += frame.CodeAddress.FullMethodName + "\n";
			}
			// An empty include list admits every exception. An exclude match always drops it.
			// Patterns are matched against the whole text, stack included.
			if ((IncludeRegexs.Length == 0 || Array.Exists (IncludeRegexs, r => r.IsMatch (text))) && !Array.Exists (ExcludeRegexs, r => r.IsMatch (text))) {
				Console.Out.Write (text);
			}
		}
		public void Dispose ()
		{
			_session.Dispose ();
		}
	}
}
