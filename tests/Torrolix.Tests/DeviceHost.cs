using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Torrolix.Tests
{
	// Drives the host (stubs/Device) as a child process with a device folder of its own, against the test server: the commands go
	// to its standard input, and the screens it prints come back, [0] at the start and [i] after the i-th command.
	static class DeviceHost
	{
		public static string[] Run(params string[] commands)
		{
			var folder = NewDevice();
			// The folder is deleted only when RunOn returns; an exception leaves it on disk.
			var screens = RunOn(folder, commands);
			Directory.Delete(folder, true);
			return screens;
		}

		/// <summary>
		/// This only builds a path; the folder is not created here.
		/// </summary>
		public static string NewDevice() => Path.Combine(Path.GetTempPath(), "torrolix-device-" + Guid.NewGuid().ToString("N"));

		// A start of the app on a device folder that stays, as the phone keeps the app's data between starts.
		public static string[] RunOn(string folder, params string[] commands)
		{
			TestSetup.StartServer();
			var dll = Path.Combine(TestSetup.RepoRoot, "stubs/Device/bin/Debug/net10.0/Torrolix.Device.dll");
			var start = new ProcessStartInfo("dotnet", $"\"{dll}\" --device \"{folder}\"") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
			start.Environment["TORROLIX_BASE_URL"] = TestSetup.BaseUrl;
			using var host = Process.Start(start);
			// Reading starts before any command is written, so the host cannot stall on a full
			// output pipe while the commands go in.
			var output = host.StandardOutput.ReadToEndAsync();
			foreach (var c in commands.Append("quit")) host.StandardInput.WriteLine(c);
			// Closing the input gives the host end of file after "quit".
			host.StandardInput.Close();
			// 120000 ms is two minutes; Kill(true) also ends the host's child processes.
			if (!host.WaitForExit(120000)) host.Kill(true);
			// The leading "\n" lets a prompt at the very start split too, and keeps the first line
			// of [0] through the Substring, which drops the rest of each prompt's line.
			return ("\n" + output.Result).Split("\n> ").Select(s => s.Substring(s.IndexOf('\n') + 1)).ToArray();
		}

		// As RunOn, where a step may also be a Func<string>: it runs once the host has done every command before it (the host prints a
		// screen to show it has, left out of the answer) and gives the next command, e.g. one with the code the server has just sent.
		public static string[] RunLive(string folder, params object[] steps)
		{
			TestSetup.StartServer();
			var dll = Path.Combine(TestSetup.RepoRoot, "stubs/Device/bin/Debug/net10.0/Torrolix.Device.dll");
			var start = new ProcessStartInfo("dotnet", $"\"{dll}\" --device \"{folder}\"") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
			start.Environment["TORROLIX_BASE_URL"] = TestSetup.BaseUrl;
			using var host = Process.Start(start);
			var output = new System.Text.StringBuilder();
			// Lines arrive on another thread, hence the lock here and in the wait below.
			host.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
			host.BeginOutputReadLine();
			var marks = new System.Collections.Generic.List<int>();
			int sent = 0;
			foreach (var step in steps)
			{
				if (step is Func<string> next)
				{
					host.StandardInput.WriteLine("screen");
					// After ++sent, sent is the index of the piece that "screen" prints; it is
					// marked so the result leaves it out.
					marks.Add(++sent);
					// That piece exists once its prompt is printed, so every earlier command is
					// done. A timeout is ignored and the step runs anyway.
					TestSetup.WaitFor(() => { lock (output) return ("\n" + output).Split("\n> ").Length > sent; }, 120);
					host.StandardInput.WriteLine(next());
				}
				else host.StandardInput.WriteLine((string)step);
				// Counts the command just written, whether next() gave it or it was a plain
				// string.
				sent++;
			}
			host.StandardInput.WriteLine("quit");
			host.StandardInput.Close();
			if (!host.WaitForExit(120000)) host.Kill(true);
			// WaitForExit with no timeout also waits for the last OutputDataReceived events, so
			// the output is complete before it is split.
			host.WaitForExit();
			// Dropping the marked pieces gives the same indexing as RunOn: [i] comes after the
			// i-th given step.
			return ("\n" + output).Split("\n> ").Select(s => s.Substring(s.IndexOf('\n') + 1)).Where((s, i) => !marks.Contains(i)).ToArray();
		}
	}
}
