/*
 * Reads and writes the configuration tree as XML through a single XmlSerializer built for
 * ConfigurationContainer. It also finds a session by Id and builds a sample configuration whose
 * one operation chains a directory reader, a gzip compressor and a directory writer.
 */
using System.IO;
using System.Xml.Serialization;

using Configuration.DomainModel;


namespace Configuration.Services
{
	public static class PersistenceServices
	{
		/// <summary>
		/// Created once and shared by SaveConfiguration and LoadConfiguration.
		/// </summary>
		private static XmlSerializer serializer = new XmlSerializer (typeof(ConfigurationContainer));


		public static void SaveConfiguration (ConfigurationContainer Configuration, string Path)
		{
			// File.Create truncates an existing file, so saving replaces its whole previous
			// content.
			using (FileStream file = File.Create (Path))
				serializer.Serialize (file, Configuration);
		}


		public static ConfigurationContainer LoadConfiguration (string Path)
		{
			// A missing file gives null instead of an exception; a file that exists but holds
			// invalid XML still throws from Deserialize.
			if (! File.Exists (Path))
				return null;
			using (FileStream file = File.OpenRead (Path))
				return (ConfigurationContainer)serializer.Deserialize (file);
		}


		public static Session FindSession (string Id, ConfigurationContainer Configuration)
		{
			// Linear search with an exact, case-sensitive Id match; if Ids repeat, the first one
			// wins, and null means no session has that Id.
			foreach (Session thisSession in Configuration.Sessions)
				if (thisSession.Id == Id)
					return thisSession;
			return null;
		}


		public static ConfigurationContainer CreateSampleConfiguration ()
		{
			Operation operation = new Operation { Id = "operation1" };
			operation.Modules.Add (new Module { Id = "reader", ModuleType = "DirectoryReader", Configuration = { new ModuleConfigurationItem { Name = "SourcePath", Value = "data" } } });
			// The compressor and the writer each map their 'Input' to the 'Output' of the module
			// before them, giving reader to compressor to writer.
			operation.Modules.Add (new Module { Id = "compressor", ModuleType = "GZipCompressor", StreamMappings = { new StreamMapping { MyStreamName = "Input", ProvidingModuleId = "reader", ProvidedStreamName = "Output" } } });
			operation.Modules.Add (new Module { Id = "writer", ModuleType = "DirectoryWriter", StreamMappings = { new StreamMapping { MyStreamName = "Input", ProvidingModuleId = "compressor", ProvidedStreamName = "Output" } } });

			// 'data' and 'backups' are relative, so they resolve against the working directory of
			// the process.
			Session session = new Session { Id = "session1", Description = "backs up the folder 'data' into 'backups', compressed", RepositoryPath = "backups", MaxNrOfBackups = 3, Operations = { operation } };
			return new ConfigurationContainer { BufferSize = 65536, Sessions = { session } };
		}
	}
}
