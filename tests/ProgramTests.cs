/*
 * Runs the tool as a child dotnet process and checks its captured output and its exit code of 1.
 * Output lines are appended asynchronously to _output, which the exception test polls.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;
public class ProgramTests
{
	private string _output = "";
	private Process Start (string args)
	{
		Process process = Process.Start (new ProcessStartInfo ("dotnet", typeof(ExceptionTrace.ExceptionTrace).Assembly.Location + " " + args) { RedirectStandardOutput = true });
		process.OutputDataReceived += (sender, e) => _output += e.Data + "\n";
		process.BeginOutputReadLine ();
		return process;
	}
	private void Run (string args)
	{
		Process process = Start (args);
		process.WaitForExit ();
		Assert.Equal (1, process.ExitCode);
	}
	[Fact]
	public void WithoutProcessIdListsProcesses ()
	{
		Run ("");
		Assert.Contains ("Usage:", _output);
		// The test host is itself a diagnosable .NET process, so its id must be listed.
		Assert.Contains (Environment.ProcessId + " ", _output);
	}
	[Fact]
	public void UnknownArgumentIsReportedWithUsage ()
	{
		Run ("/x:1 5");
		Assert.Contains ("/x:1", _output);
		Assert.Contains ("Usage:", _output);
	}
	[Fact]
	public void WritesKeptExceptionsWithStack ()
	{
		Process process = Start ("/i:Operation /e:dropped " + Environment.ProcessId);
		// Throws for up to 100 rounds of 200 ms, since the session may attach late, and stops once
		// "kept" appears.
		for (int i = 0; i < 100 && !_output.Contains ("kept"); i++) {
			foreach (string message in new string[] { "dropped", "kept" }) {
				try {
					throw new InvalidOperationException (message);
				} catch (InvalidOperationException) {
				}
			}
			Thread.Sleep (200);
		}
		process.Kill ();
		process.WaitForExit ();
		Assert.Contains ("System.InvalidOperationException: kept", _output);
		Assert.Contains ("ProgramTests.WritesKeptExceptionsWithStack", _output);
		// "/i:Operation" admits both exceptions, but "/e:dropped" removes one of them.
		Assert.DoesNotContain ("dropped", _output);
	}
}
