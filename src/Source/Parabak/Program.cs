/*
 * Parses dash-prefixed command-line arguments into static fields, then acts on them in a fixed
 * order: show help, write a sample configuration, load the configuration, list sessions, or run
 * one session. Running a session turns each operation's module definitions into modules through
 * ModuleFactory and wires their streams by id. It then configures the modules, runs the writers,
 * prunes old backups and disposes everything. Console output goes through Write, which prints one
 * of four message variants chosen by the verbosity level. UserInputException is caught at the top
 * and only its message is printed; other exceptions propagate out of Main.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

using Configuration.Services;

using Configuration.DomainModel;

using Tools;

using Modules;
using Modules.Events;


namespace Parabak
{
	class Program
	{
		/// <summary>
		/// Defaults to 0 and is set by -v; Write accepts only 0 to 3 and throws
		/// ApplicationErrorException for anything else.
		/// </summary>
		private static int verbosity;
		/// <summary>
		/// Filled from the entry assembly's file version and used only in the help banner.
		/// </summary>
		private static int majorVersion , minorVersion , buildNr , revisionNr;
        
		
		/// <summary>
		/// Each argument is the text for one verbosity level, and only the one matching the current
		/// level is printed; null prints nothing at that level. For example, Write(null, null,
		/// null, "done\n") prints only at level 3. "\n" is replaced with Environment.NewLine so
		/// callers can write messages with plain \n.
		/// </summary>
		private static void Write (string out0, string out1, string out2, string out3)
		{
			switch (verbosity)
			{
				case 0 :
					if (out0 != null)
						Console.Write (out0.Replace ("\n", Environment.NewLine));
					break;
				case 1 :
					if (out1 != null)
						Console.Write (out1.Replace ("\n", Environment.NewLine));
					break;
				case 2 :
					if (out2 != null)
						Console.Write (out2.Replace ("\n", Environment.NewLine));
					break;
				case 3 :
					if (out3 != null)
						Console.Write (out3.Replace ("\n", Environment.NewLine));
					break;
				default :
					throw new ApplicationErrorException ("unknown debugLevel: {0}", verbosity);
			}
		}
		
		
		/// <summary>
		/// Linear search by Id in creation order, so with duplicate ids the first module created
		/// wins; an id with no match becomes a UserInputException.
		/// </summary>
		private static IModule FindModule (string ModuleId, List<IModule> Modules)
		{
			foreach (IModule thisModule in Modules)
				if (thisModule.Id == ModuleId)
					return thisModule;
			throw new UserInputException ("unknown module: '{0}'", ModuleId);
		}
		
		
		private static void Main (string[] args)
		{
			try
			{
                                // With no arguments at all, the help screen is the only output.
                                if (args.Length == 0)
                                {
                                    showHelp = true;
                                }
				foreach (string thisArg in args)
				{
					// "-s=session1" gives name "s" and value "session1", and "--list" gives name
					// "list" with an empty value. An argument the pattern does not match, such as
					// one without a leading dash, is skipped silently.
					Match argMatch = argumentParser.Match (thisArg);
					if (argMatch.Success)
					{
						string name  = argMatch.Groups["name"].Value;
						string value = argMatch.Groups["value"].Value;
						switch (name)
						{
							case "createSampleConfig" :
							case "c" :
								createSampleConfig = true;
								break;
							case "configPath" :
							case "path" :
							case "p" :
								configDbPath = value;
								break;
							case "runSession" :
							case "session" :
							case "s" :
								sessionIdToRun = value;
								break;
							case "list" :
							case "l" :
								listSessions = true;
								break;
							case "verbosity" :
							case "v" :
								// A missing or non-numeric value, as in "-v=x", makes int.Parse
								// throw FormatException rather than UserInputException.
								verbosity = int.Parse (value);
								break;
							case "help" :
							case "h" :
								showHelp = true;
								break;
							default :
								throw new UserInputException ("unknown argument: '{0}'", name);
						}
					}
				}

				{
					// Finds the AssemblyFileVersionAttribute by comparing TypeId with its type,
					// splits the version into four numbers, and stops at the first match.
					object[] attribs = Assembly.GetEntryAssembly ().GetCustomAttributes (true);
					foreach (Attribute attrib in attribs)
					{
						if (attrib.TypeId == typeof(AssemblyFileVersionAttribute))
						{
							AssemblyFileVersionAttribute assAttrib = (AssemblyFileVersionAttribute)attrib;
							Match versionParts = Regex.Match (assAttrib.Version, @"^(?<major>\d+)\.(?<minor>\d+).(?<build>\d+).(?<revision>\d+)$");
							majorVersion = int.Parse (versionParts.Groups["major"].Value);
							minorVersion = int.Parse (versionParts.Groups["minor"].Value);
							buildNr = int.Parse (versionParts.Groups["build"].Value);
							revisionNr = int.Parse (versionParts.Groups["revision"].Value);
							break;
						}
					}
					// Checked only after every argument is parsed, so -h wins over all other
					// options and returns before any configuration is touched.
					if (showHelp)
					{
						Console.WriteLine(
		@"
Paranoid Backup Version {0}.{1} (Build {2})


USAGE
parabak [parameters]


PARAMETERS

's' or 'session':
Provide the id of the session you want to run here.
This parameter is required if you want to use the application.
Example: -s=session1  or  --runSession=session1

'p' or 'path':
The full path to the configuration file to be used. 
If omitted, 'sampleConfig.parabak' in the application directory is used.
Example: -p=c:\myconfig.parabak  or  --configPath=c:\myconfig.parabak

'c' or 'createSampleConfig':
If this option is given, a sample configuration file is created.
Example: -c  or --createSampleConfig

'l' or 'list':
Lists all sessions found in the configuration file.
Example: -l  or --list

'v' or 'verbosity':
Sets the verbosity of the output.
0=none (errors only)
1=show only the operations performed
2=show operations and files backed up
3=show detailed information (for debugging only)
Example: -v=2  or --verbosity=2

'h' or 'help'
Shows this help screen


MORE INFORMATION
For more information, please visit http://backup-project.example


"							, majorVersion, minorVersion, buildNr
						);
						return;
					}
				}

				// Writes a freshly built sample configuration to configDbPath and exits without
				// loading or running anything.
				if (createSampleConfig)
				{
					Write (null, null, "Creating new configuration database\n", "Creating new configuration database ... ");
					ConfigurationContainer config = PersistenceServices.CreateSampleConfiguration ();
					PersistenceServices.SaveConfiguration (config, configDbPath);
					Write (null, null, null, "done\n");
					return;
				}
				try
				{
					Write (null, null, null, string.Format("\nusing configuration file '{0}' ... ", configDbPath));
					// Any failure while loading is rethrown as UserInputException carrying the
					// original message, so the top-level catch prints it.
					configuration = PersistenceServices.LoadConfiguration (configDbPath);
					Write (null, null, null, "ok\n\n");
				}
				catch (Exception ex)
				{
					throw new UserInputException ("error reading configuration file: {0}\n", ex.Message);
				}
				
				// Also covers LoadConfiguration returning null without throwing.
				Assertions.AssertNotNull (configuration, new UserInputException ("configuration database '{0}' not found", configDbPath));
				
				// Listing returns early, so a session given with -s is not run when -l is also
				// present.
				if (listSessions)
				{
					Console.WriteLine ();
					Console.WriteLine ("Found the following sessions in '{0}':", configDbPath);
					foreach (Session thisSession in configuration.Sessions)
					{
						Console.Write ("- '{0}'", thisSession.Id);
						if (! InputVerifier.IsEmpty (thisSession.Description))
							Console.Write (": {0}", thisSession.Description);
						Console.WriteLine ();
					}
					Console.WriteLine ();
					Console.WriteLine ();
					return;
				}

				// With no session id and no other action, the program ends after loading the
				// configuration.
				if (! InputVerifier.IsEmpty (sessionIdToRun))
				{
					Session sessionToRun = PersistenceServices.FindSession (sessionIdToRun, configuration);
					Assertions.AssertNotNull (sessionToRun, new UserInputException ("Session '{0}' not found", sessionIdToRun));
					Write (null, string.Format("running session '{0}'\n", sessionToRun.Id), string.Format("running session '{0}'\n\n", sessionToRun.Id), string.Format("Running session {0}\n\n", sessionToRun.Id));

					DateTime now = DateTime.Now;
					// Computed once per session, so all its operations share one folder, named
					// year_month_day__hour_minute_second__sessionId with zero padding; month 3
					// becomes "03".
					string sessionBackupRoot = Path.Combine (sessionToRun.RepositoryPath, string.Format ("{0:0000}_{1:00}_{2:00}__{3:00}_{4:00}_{5:00}__{6}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, sessionToRun.Id));
					foreach (Operation thisOperation in sessionToRun.Operations)
					{
						Write (null, string.Format("running operation '{0}'\n", thisOperation.Id), string.Format("running operation '{0}'\n\n", thisOperation.Id), string.Format("Running operation {0}\n\n", thisOperation.Id));
						List<IModule> modules = new List<IModule> ();
						foreach (Module thisModuleDef in thisOperation.Modules)
						{
							Write ("", "", "", string.Format("creating {0} {1}\n", thisModuleDef.ModuleType, thisModuleDef.Id));
							// Dictionary.Add throws on duplicate keys, so two configuration items
							// with the same name fail here. An item named like one of the four
							// keys added below fails too.
							Dictionary<string, string> moduleArgs = new Dictionary<string, string> ();
							foreach (ModuleConfigurationItem configItem in thisModuleDef.Configuration)
								moduleArgs.Add (configItem.Name, configItem.Value);
							moduleArgs.Add ("BufferSize", configuration.BufferSize.ToString ());
							moduleArgs.Add ("BackupRepositoryRoot", sessionToRun.RepositoryPath);
							moduleArgs.Add ("BackupRepositoryPath", sessionBackupRoot);
							moduleArgs.Add ("MaxNrOfBackups", sessionToRun.MaxNrOfBackups.ToString ());
							
							IModule newModule = ModuleFactory.CreateModule (thisModuleDef.ModuleType, thisModuleDef.Id, moduleArgs);
							
							
							// Event handlers are attached before the module is stored. At level 2
							// a writer prints its module id and stream name, then one dot per
							// WritingStreamIntoDestination event, and the line ends on
							// EndWritingStreamIntoDestination. Level 3 prints no dots but also
							// reports transformer streams.
							switch (verbosity)
							{
								case 0 :
									break;
								case 1 :
									break;
								case 2 :
									if (newModule is IReaderModule)
									{
										IReaderModule thisReader = (IReaderModule)newModule;
										thisReader.FoundDataSource += delegate (IReaderModule Source, string DataSourceName)
										{
											Console.WriteLine ("found data source '{0}'", DataSourceName);
										};
									}
									if (newModule is IWriterModule)
									{
										IWriterModule thisWriter = (IWriterModule)newModule;
										thisWriter.SettingUpDataDestination += delegate (IWriterModule Source, string DestinationPath)
										{
											Console.WriteLine ("setting up data destination '{0}'", DestinationPath);
										};
										thisWriter.DeletingExcessiveBackup += delegate (IWriterModule Source, string ExcessiveBackupName)
										{
											Console.WriteLine ("deleting excessive backup '{0}'", ExcessiveBackupName);
										};
										thisWriter.BeginWritingStreamIntoDestination += delegate (IWriterModule Source, string StreamName)
										{
											Console.Write ("{0} writes '{1}' ", Source.Id, StreamName);
										};
										thisWriter.WritingStreamIntoDestination += delegate (IWriterModule Source, string StreamName, int BytesRead)
										{
											Console.Write (".");
										};
										thisWriter.EndWritingStreamIntoDestination += delegate (IWriterModule Source, string StreamName)
										{
											Console.WriteLine ();
										};
									}
									break;
								case 3 :
									if (newModule is IReaderModule)
									{
										IReaderModule thisReader = (IReaderModule)newModule;
										thisReader.FoundDataSource += delegate (IReaderModule Source, string DataSourceName)
										{
											Console.WriteLine ("- found data source '{0}'", DataSourceName);
										};
									}
									if (newModule is IWriterModule)
									{
										IWriterModule thisWriter = (IWriterModule)newModule;
										thisWriter.SettingUpDataDestination += delegate (IWriterModule Source, string DestinationPath)
										{
											Console.WriteLine ("setting up data destination '{0}'", DestinationPath);
										};
										thisWriter.DeletingExcessiveBackup += delegate (IWriterModule Source, string ExcessiveBackupName)
										{
											Console.WriteLine ("deleting excessive backup '{0}'", ExcessiveBackupName);
										};
										thisWriter.BeginWritingStreamIntoDestination += delegate (IWriterModule Source, string StreamName)
										{
											Console.Write ("{0} writes '{1}'\n", Source.Id, StreamName);
										};
										thisWriter.EndWritingStreamIntoDestination += delegate (IWriterModule Source, string StreamName)
										{
											Console.WriteLine ();
										};
									}
									if (newModule is ITransformerModule)
									{
										ITransformerModule thisTransformer = (ITransformerModule)newModule;
										thisTransformer.BeginningTransformDataStream += delegate (ITransformerModule Source, NamedStream Stream)
										{
											Console.Write ("transforming {0}\n", Stream.Name);
										};
									}
									break;
								default :
									// Levels outside 0 to 3 stop the run here as a user input
									// error.
									throw new UserInputException ("Unknown debug level: '{0}'", verbosity);
							}
							
							modules.Add (newModule);
						}

						// A second pass over the definitions runs only after every module of the
						// operation exists. This lets a stream mapping name a providing module
						// defined later in the list.
						foreach (Module thisModuleDef in thisOperation.Modules)
						{
							Write ("", "", "", string.Format("configuring {0} '{1}'\n", thisModuleDef.ModuleType, thisModuleDef.Id));
							IModule activeModule = FindModule (thisModuleDef.Id, modules);
							foreach (StreamMapping sMap in thisModuleDef.StreamMappings)
							{
								// Reader modules ignore their stream mappings entirely.
								if (activeModule is IReaderModule)
									continue;
								// Any other mapped module must accept input streams and its
								// provider must expose output streams; otherwise the run stops
								// with a UserInputException naming the module.
								Assertions.Assert (activeModule is IStreamConsumerModule, new UserInputException ("the module '{0}', which tries to map an input stream, does not have an input stream", activeModule.Id));
								IStreamConsumerModule consumer = (IStreamConsumerModule)activeModule;
								
								IModule streamProvider = FindModule (sMap.ProvidingModuleId, modules);
								Assertions.Assert (streamProvider is IStreamProviderModule, new UserInputException ("the module '{0}', of which the output stream '{1}' should be read, cannot provide an output stream", streamProvider.Id, sMap.ProvidedStreamName));
								IStreamProviderModule provider = (IStreamProviderModule)streamProvider;
								
								// The consumer's named input is bound to the named output of the
								// providing module.
								consumer.SetInputStream (sMap.MyStreamName, provider.GetOutputStream (sMap.ProvidedStreamName));
							}
							// Called only after all of this module's inputs are bound, so
							// configuration can rely on them.
							activeModule.Configure ();
						}

						Write (null, null, null, "\nrunning the backup\n\n");
						// Only writer modules are run directly, in the order their definitions
						// appear.
						foreach (IModule thisModule in modules)
						{
							if (thisModule is IWriterModule)
							{
								IWriterModule thisWriter = (IWriterModule)thisModule;
								thisWriter.Run ();
							}
						}
						Write (null, null, "\n", "\n");
						// Pruning starts only after every writer in the operation has finished
						// running.
						foreach (IModule thisModule in modules)
						{
							if (thisModule is IWriterModule)
							{
								IWriterModule thisWriter = (IWriterModule)thisModule;
								thisWriter.DeleteExcessiveBackups ();
							}
						}
						
						// Modules are disposed at the end of each operation; the next operation
						// builds a new set.
						foreach (IModule thisModule in modules)
						{
							thisModule.Dispose ();
						}
						Write (null, "\nall done\n\n", "\nall done\n\n", "\nall done\n\n");
					}
				}
			}
			catch (UserInputException uiex)
			{
				// Only the message is shown; other exception types are not caught here.
				Console.WriteLine (uiex.Message);
			}
		}
		
		
		
		/// <summary>
		/// Stays null until LoadConfiguration succeeds.
		/// </summary>
		private static ConfigurationContainer configuration = null;
		private static bool showHelp = false;
		private static bool createSampleConfig = false;
		/// <summary>
		/// Relative default used when -p is not given, both for loading and for writing the sample
		/// configuration.
		/// </summary>
		private static string configDbPath = @"sampleConfig.parabak";
		private static bool listSessions = false;
		private static string sessionIdToRun = null;
		
		/// <summary>
		/// Accepts one or two leading dashes, a name up to the first '=', and an optional value of
		/// at least one character. "-v=" therefore does not match and is ignored.
		/// </summary>
		private static Regex argumentParser = new Regex (@"^--?(?<name>[^=]+)(=(?<value>.+))?$");
	}
}
