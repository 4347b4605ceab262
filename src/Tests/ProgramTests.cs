/*
 * End-to-end xUnit tests that run the built parabak.dll as a separate dotnet process inside a
 * fresh temporary folder. They check its standard output and exit code and inspect the files it
 * leaves behind. Run is the base helper; RunSession saves a configuration into the folder and runs
 * session1 from it; Unzip decompresses backup files so their bytes can be compared with the
 * originals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

using Configuration.DomainModel;
using Configuration.Services;

using Xunit;


namespace Tests
{
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own folder, which
		/// Dispose deletes with all its content.
		/// </summary>
		private string folder = Directory.CreateTempSubdirectory ("parabak").FullName;


		public void Dispose ()
		{
			Directory.Delete (folder, true);
		}


		private string Run (params string[] Args)
		{
			// The working directory is the test folder, so relative paths such as 'data',
			// 'backups' and 'test.parabak' resolve inside it.
			ProcessStartInfo start = new ProcessStartInfo ("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
			start.ArgumentList.Add (Path.Combine (AppContext.BaseDirectory, "parabak.dll"));
			foreach (string thisArg in Args)
				start.ArgumentList.Add (thisArg);
			using (Process process = Process.Start (start))
			{
				// The output is read to the end before WaitForExit, so a full pipe buffer cannot
				// stall the child process.
				string output = process.StandardOutput.ReadToEnd ();
				process.WaitForExit ();
				// Every run, error cases included, is expected to exit with code 0; the tests
				// learn of errors only from the output text.
				Assert.Equal (0, process.ExitCode);
				return output;
			}
		}


		private string RunSession (ConfigurationContainer Configuration, params string[] Args)
		{
			PersistenceServices.SaveConfiguration (Configuration, Path.Combine (folder, "test.parabak"));
			// The collection expression puts the session and configuration arguments first,
			// followed by any extra ones.
			return Run ([ "--runSession=session1", "-p=test.parabak", .. Args ]).Trim ();
		}


		private byte[] Unzip (string ZippedFile)
		{
			using (GZipStream gzip = new GZipStream (File.OpenRead (ZippedFile), CompressionMode.Decompress))
			using (MemoryStream content = new MemoryStream ())
			{
				gzip.CopyTo (content);
				return content.ToArray ();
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
			Assert.Equal ("", Run ("--createSampleConfig", "--configPath=my config.parabak"));
			Assert.True (File.Exists (Path.Combine (folder, "my config.parabak")));
			Assert.Contains ("- 'session1': backs up the folder 'data'", Run ("-l", "-p=my config.parabak"));
		}


		[Fact]
		public void MistakesAreReportedInOneLine ()
		{
			// Creates the sample configuration at the default path, so the '-s=nope' run, which
			// gives no path, has sessions to search.
			Run ("-c");
			File.WriteAllText (Path.Combine (folder, "broken.parabak"), "no xml");
			Assert.Equal ("unknown argument: 'foo'", Run ("--foo").Trim ());
			Assert.Equal ("configuration database 'none.parabak' not found", Run ("-p=none.parabak", "-l").Trim ());
			Assert.Equal ("Session 'nope' not found", Run ("-s=nope").Trim ());
			Assert.StartsWith ("error reading configuration file: There is an error in XML document", Run ("-p=broken.parabak", "-l").Trim ());
		}


		[Fact]
		public void SessionIsBackedUpCompressedAndExcessiveBackupsAreDeleted ()
		{
			string data = Directory.CreateDirectory (Path.Combine (folder, "data", "sub")).Parent.FullName;
			File.WriteAllText (Path.Combine (data, "a.txt"), "some text");
			File.WriteAllBytes (Path.Combine (data, "sub", "b.bin"), new byte[] { 0, 1, 2, 255 });
			string backups = Path.Combine (folder, "backups");
			// One older session1 backup and one session2 backup. With MaxNrOfBackups set to 1, the
			// new session1 backup should push out the old one, while session2 has another suffix
			// and is kept.
			Directory.CreateDirectory (Path.Combine (backups, "2000_01_01__00_00_00__session1"));
			Directory.CreateDirectory (Path.Combine (backups, "2000_01_01__00_00_00__session2"));
			ConfigurationContainer configuration = PersistenceServices.CreateSampleConfiguration ();
			configuration.Sessions[0].MaxNrOfBackups = 1;

			string output = RunSession (configuration, "-v=2");

			Assert.Contains ("found data source 'a.txt'", output);
			Assert.Contains ("found data source 'sub/b.bin'", output);
			Assert.Contains ("deleting excessive backup '2000_01_01__00_00_00__session1'", output);
			string[] folders = Directory.GetDirectories (backups);
			// Sorting puts the year-2000 folder first, so folders[1] is the backup just written.
			Array.Sort (folders);
			Assert.Equal (2, folders.Length);
			Assert.EndsWith ("2000_01_01__00_00_00__session2", folders[0]);
			Assert.EndsWith ("__session1", folders[1]);
			Assert.Equal (File.ReadAllBytes (Path.Combine (data, "a.txt")), Unzip (Path.Combine (folders[1], "a.txt.gz")));
			Assert.Equal (new byte[] { 0, 1, 2, 255 }, Unzip (Path.Combine (folders[1], "sub", "b.bin.gz")));
		}


		[Fact]
		public void QuietRunPrintsNothingAndTheMostVerboseShowsTransformations ()
		{
			File.WriteAllText (Path.Combine (Directory.CreateDirectory (Path.Combine (folder, "data")).FullName, "a.txt"), "some text");
			ConfigurationContainer configuration = PersistenceServices.CreateSampleConfiguration ();
			Assert.Equal ("", RunSession (configuration, "-v=0"));
			// At -v=3 the compressor's message for a file comes directly before the writer's
			// message for the same file, which shows the chain running file by file.
			Assert.Contains ("transforming a.txt\nwriter writes 'a.txt.gz'", RunSession (configuration, "-v=3"));
		}


		[Fact]
		public void ChainMistakesAreReportedInOneLine ()
		{
			ConfigurationContainer configuration = PersistenceServices.CreateSampleConfiguration ();
			List<Module> modules = configuration.Sessions[0].Operations[0].Modules;
			// Kept as a reference, so later steps can change the writer's mapping in place between
			// runs.
			StreamMapping writerInput = modules[2].StreamMappings[0];
			modules[1].ModuleType = "Zip";
			Assert.Equal ("unknown module type: 'Zip'", RunSession (configuration));
			modules[1].ModuleType = "GZipCompressor";
			writerInput.ProvidingModuleId = "writer";
			// The writer offers no output stream, so mapping the writer to itself has to fail.
			Assert.Equal ("the module 'writer', of which the output stream 'Output' should be read, cannot provide an output stream", RunSession (configuration));
			writerInput.ProvidingModuleId = "compressor";
			writerInput.ProvidedStreamName = "Nope";
			Assert.Equal ("the module 'compressor' has no output stream 'Nope'", RunSession (configuration));
			writerInput.ProvidedStreamName = "Output";
			writerInput.MyStreamName = "In";
			Assert.Equal ("the module 'writer' has no input stream 'In'", RunSession (configuration));
		}
	}
}
