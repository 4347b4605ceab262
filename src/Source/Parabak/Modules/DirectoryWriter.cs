/*
 * Writes each incoming NamedStream as a file under a backup folder, and prunes older backup
 * folders of the same session. Configure reads the buffer size, repository root, repository path
 * and maximum backup count from the arguments. SetInputStream stores the lazy upstream sequence.
 * Run then enumerates it, which drives the whole chain, and copies each stream in chunks of buffer
 * size while raising progress events.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Modules.Events;
using Tools;


namespace Modules
{
	public class DirectoryWriter : IWriterModule, IStreamConsumerModule
	{
		/// <summary>
		/// Backup folder names begin with a timestamp of this fixed width, followed by a session
		/// suffix. For example, '2000_01_01__00_00_00__session1' splits into a 20-character
		/// timestamp and '__session1'.
		/// </summary>
		private const int timestampLength = 20;

		private Dictionary<string, string> arguments;
		private IEnumerable<NamedStream> input;
		private int bufferSize, maxNrOfBackups;
		private string repositoryRoot, repositoryPath;


		public DirectoryWriter (string Id, Dictionary<string, string> Arguments)
		{
			this.Id = Id;
			arguments = Arguments;
		}


		public string Id { get; private set; }

		public event WriterEventHandler SettingUpDataDestination;
		public event WriterEventHandler DeletingExcessiveBackup;
		public event WriterEventHandler BeginWritingStreamIntoDestination;
		public event WriterProgressEventHandler WritingStreamIntoDestination;
		public event WriterEventHandler EndWritingStreamIntoDestination;


		public void Configure ()
		{
			bufferSize = int.Parse (arguments["BufferSize"]);
			repositoryRoot = arguments["BackupRepositoryRoot"];
			repositoryPath = arguments["BackupRepositoryPath"];
			maxNrOfBackups = int.Parse (arguments["MaxNrOfBackups"]);
		}


		public void SetInputStream (string Name, IEnumerable<NamedStream> Stream)
		{
			Assertions.Assert (Name == "Input", new UserInputException ("the module '{0}' has no input stream '{1}'", Id, Name));
			input = Stream;
		}


		public void Run ()
		{
			SettingUpDataDestination?.Invoke (this, repositoryPath);
			Directory.CreateDirectory (repositoryPath);
			byte[] buffer = new byte[bufferSize];
			foreach (NamedStream thisStream in input)
			{
				string destination = Path.Combine (repositoryPath, thisStream.Name);
				// Names may hold subfolders, as in 'sub/b.bin.gz', so the parent directory is
				// created for each file.
				Directory.CreateDirectory (Path.GetDirectoryName (destination));
				BeginWritingStreamIntoDestination?.Invoke (this, thisStream.Name);
				using (thisStream.Stream)
				using (FileStream file = File.Create (destination))
				{
					int bytesRead;
					// Read returns 0 only at the end of the stream, and only bytesRead bytes are
					// written, because the last chunk may be partial.
					while ((bytesRead = thisStream.Stream.Read (buffer, 0, buffer.Length)) > 0)
					{
						file.Write (buffer, 0, bytesRead);
						WritingStreamIntoDestination?.Invoke (this, thisStream.Name, bytesRead);
					}
				}
				EndWritingStreamIntoDestination?.Invoke (this, thisStream.Name);
			}
		}


		public void DeleteExcessiveBackups ()
		{
			// The suffix comes from the current backup folder's own name, which must be at least
			// timestampLength characters long, or Substring throws.
			string sessionSuffix = Path.GetFileName (repositoryPath).Substring (timestampLength);
			List<string> backups = new List<string> ();
			foreach (string thisFolder in Directory.GetDirectories (repositoryRoot))
			{
				string name = Path.GetFileName (thisFolder);
				if (name.Length > timestampLength && name.Substring (timestampLength) == sessionSuffix)
					backups.Add (name);
			}
			// The timestamp digits have a fixed width, so an ordinal sort puts the oldest folders
			// first.
			backups.Sort (StringComparer.Ordinal);
			// Deletes the oldest Count - maxNrOfBackups folders. For example, two session1 folders
			// with a maximum of 1 lose only the first; when Count does not exceed the maximum,
			// nothing is deleted.
			for (int i = 0; i < backups.Count - maxNrOfBackups; i++)
			{
				DeletingExcessiveBackup?.Invoke (this, backups[i]);
				Directory.Delete (Path.Combine (repositoryRoot, backups[i]), true);
			}
		}


		public void Dispose ()
		{
		}
	}
}
