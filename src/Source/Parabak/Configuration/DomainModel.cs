/*
 * Plain data classes forming one tree: a container holds a buffer size and sessions, each session
 * holds operations, each operation holds modules, and each module holds name/value settings and
 * stream mappings. Every list starts empty rather than null, so items can be added at once.
 */
using System.Collections.Generic;


namespace Configuration.DomainModel
{
	public class ConfigurationContainer
	{
		public int BufferSize { get; set; }
		public List<Session> Sessions { get; set; } = new List<Session> ();
	}


	public class Session
	{
		public string Id { get; set; }
		public string Description { get; set; }
		public string RepositoryPath { get; set; }
		public int MaxNrOfBackups { get; set; }
		public List<Operation> Operations { get; set; } = new List<Operation> ();
	}


	public class Operation
	{
		public string Id { get; set; }
		public List<Module> Modules { get; set; } = new List<Module> ();
	}


	public class Module
	{
		public string Id { get; set; }
		public string ModuleType { get; set; }
		public List<ModuleConfigurationItem> Configuration { get; set; } = new List<ModuleConfigurationItem> ();
		public List<StreamMapping> StreamMappings { get; set; } = new List<StreamMapping> ();
	}


	public class ModuleConfigurationItem
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}


	/// <summary>
	/// Wires one input of the owning module, named by MyStreamName, to the output
	/// ProvidedStreamName of the module whose Id is ProvidingModuleId.
	/// </summary>
	public class StreamMapping
	{
		public string MyStreamName { get; set; }
		public string ProvidingModuleId { get; set; }
		public string ProvidedStreamName { get; set; }
	}
}
