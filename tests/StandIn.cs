using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace PalroSelector.Tests
{
	/// <summary>
	/// The stand-in robot started as its own process, with what it prints gathered.
	/// </summary>
	sealed class StandIn : IDisposable
	{
		private readonly Process process;
		private readonly StringBuilder output = new StringBuilder();

		public StandIn(params string[] args)
		{
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RobotStandIn.exe");
			process = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true } };
			process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
			process.Start();
			process.BeginOutputReadLine();
			WaitFor("ready");
		}

		public string Output
		{
			get { lock (output) { return output.ToString(); } }
		}

		/// <summary>
		/// Waits up to ten seconds for the text in what the stand-in prints; says whether it came.
		/// </summary>
		public bool WaitFor(string text)
		{
			for (int i = 0; i < 100 && !Output.Contains(text); i++)
			{
				Thread.Sleep(100);
			}
			return Output.Contains(text);
		}

		public void Dispose()
		{
			// A started application is answered first, so that the selector's start-up listener
			// lets go of the reply port soon.
			if (Output.Contains("REQ READY CTRP"))
			{
				WaitFor("got \"ACK READY CTRP\"");
			}
			process.Kill();
			process.WaitForExit();
		}
	}
}
