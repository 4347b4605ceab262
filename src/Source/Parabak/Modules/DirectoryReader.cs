/*
 * Lazily walks every file under a configured source folder, subfolders included, and hands each
 * one out as a NamedStream named by its path relative to that folder. FoundDataSource is raised
 * just before each file is yielded. Configure must run before the output is enumerated, because it
 * reads SourcePath from the arguments.
 */
using System.Collections.Generic;
using System.IO;

using Modules.Events;
using Tools;


namespace Modules
{
	public class DirectoryReader : IReaderModule, IStreamProviderModule
	{
		private Dictionary<string, string> arguments;
		private string sourcePath;


		public DirectoryReader (string Id, Dictionary<string, string> Arguments)
		{
			this.Id = Id;
			arguments = Arguments;
		}


		public string Id { get; private set; }

		public event ReaderEventHandler FoundDataSource;


		public void Configure ()
		{
			sourcePath = arguments["SourcePath"];
		}


		public IEnumerable<NamedStream> GetOutputStream (string Name)
		{
			// GetOutputStream is not an iterator, so a wrong Name throws here at once, before any
			// enumeration.
			Assertions.Assert (Name == "Output", new UserInputException ("the module '{0}' has no output stream '{1}'", Id, Name));
			return ReadFiles ();
		}


		private IEnumerable<NamedStream> ReadFiles ()
		{
			foreach (string thisFile in Directory.EnumerateFiles (sourcePath, "*", SearchOption.AllDirectories))
			{
				// For example, with sourcePath 'data' the file 'data/sub/b.bin' gets the name
				// 'sub/b.bin'.
				string name = Path.GetRelativePath (sourcePath, thisFile);
				FoundDataSource?.Invoke (this, name);
				// The opened file stream passes to whoever consumes the sequence, which must
				// dispose it.
				yield return new NamedStream { Name = name, Stream = File.OpenRead (thisFile) };
			}
		}


		public void Dispose ()
		{
		}
	}
}
