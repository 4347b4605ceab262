using System;
using System.Diagnostics;
using System.IO;

using Xunit;


namespace Tests
{
	public class ProgramTests : IDisposable
	{
		private string folder = Directory.CreateTempSubdirectory ("parabak").FullName;


		public void Dispose ()
		{
			Directory.Delete (folder, true);
		}


		private string Run (params string[] Args)
		{
			ProcessStartInfo start = new ProcessStartInfo ("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
			start.ArgumentList.Add (Path.Combine (AppContext.BaseDirectory, "parabak.dll"));
			foreach (string thisArg in Args)
				start.ArgumentList.Add (thisArg);
			using (Process process = Process.Start (start))
			{
				string output = process.StandardOutput.ReadToEnd ();
				process.WaitForExit ();
				Assert.Equal (0, process.ExitCode);
				return output;
			}
		}


		[Fact]
		public void HelpIsShownWithoutArgumentsAndOnRequest ()
		{
			Assert.Contains ("Paranoid Backup Version 1.0 (Build 0)", Run ());
			Assert.Contains ("parabak [parameters]", Run ("--help"));
		}


		[Fact]
		public void SampleConfigurationIsCreatedAndListed ()
		{
			Assert.Equal ("", Run ("--createSampleConfig", "--configPath=my.parabak"));
			Assert.Contains ("- 'session1': backs up the folder 'data'", Run ("-l", "-p=my.parabak"));
		}


		[Fact]
		public void MistakesAreReportedInOneLine ()
		{
			Run ("-c");
			File.WriteAllText (Path.Combine (folder, "broken.parabak"), "no xml");
			Assert.Equal ("unknown argument: 'foo'", Run ("--foo").Trim ());
			Assert.Equal ("configuration database 'none.parabak' not found", Run ("-p=none.parabak", "-l").Trim ());
			Assert.Equal ("Session 'nope' not found", Run ("-s=nope").Trim ());
			Assert.StartsWith ("error reading configuration file: There is an error in XML document", Run ("-p=broken.parabak", "-l").Trim ());
		}
	}
}
