/*
 * Defines the pipeline contracts. Every module has an Id and Configure; providers hand out lazy
 * NamedStream sequences by output name, and consumers accept such sequences by input name. The
 * reader, transformer and writer roles add their events, and the writer also runs the pipeline and
 * prunes backups. ModuleFactory maps a type name from the configuration to a new module.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Modules.Events;
using Tools;


namespace Modules
{
	public class NamedStream
	{
		public string Name { get; set; }
		public Stream Stream { get; set; }
	}


	public interface IModule : IDisposable
	{
		string Id { get; }
		void Configure ();
	}


	public interface IStreamProviderModule : IModule
	{
		/// <summary>
		/// Returns a lazy sequence, so no data is read until the sequence is enumerated.
		/// </summary>
		IEnumerable<NamedStream> GetOutputStream (string Name);
	}


	public interface IStreamConsumerModule : IModule
	{
		void SetInputStream (string Name, IEnumerable<NamedStream> Stream);
	}


	public interface IReaderModule : IModule
	{
		event ReaderEventHandler FoundDataSource;
	}


	public interface ITransformerModule : IModule
	{
		event TransformerEventHandler BeginningTransformDataStream;
	}


	public interface IWriterModule : IModule
	{
		event WriterEventHandler SettingUpDataDestination;
		event WriterEventHandler DeletingExcessiveBackup;
		event WriterEventHandler BeginWritingStreamIntoDestination;
		event WriterProgressEventHandler WritingStreamIntoDestination;
		event WriterEventHandler EndWritingStreamIntoDestination;

		void Run ();
		void DeleteExcessiveBackups ();
	}


	public static class ModuleFactory
	{
		/// <summary>
		/// Type names match case-sensitively. Arguments is only stored here and is read later, in
		/// Configure.
		/// </summary>
		public static IModule CreateModule (string ModuleType, string Id, Dictionary<string, string> Arguments)
		{
			switch (ModuleType)
			{
				case "DirectoryReader" :
					return new DirectoryReader (Id, Arguments);
				case "GZipCompressor" :
					return new GZipCompressor (Id, Arguments);
				case "DirectoryWriter" :
					return new DirectoryWriter (Id, Arguments);
				default :
					throw new UserInputException ("unknown module type: '{0}'", ModuleType);
			}
		}
	}
}


namespace Modules.Events
{
	public delegate void ReaderEventHandler (IReaderModule Source, string DataSourceName);
	public delegate void TransformerEventHandler (ITransformerModule Source, NamedStream Stream);
	public delegate void WriterEventHandler (IWriterModule Source, string Name);
	/// <summary>
	/// BytesRead is the size of one chunk, not a running total.
	/// </summary>
	public delegate void WriterProgressEventHandler (IWriterModule Source, string StreamName, int BytesRead);
}
