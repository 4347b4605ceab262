/*
 * Turns each incoming NamedStream into a gzip-compressed stream whose name has '.gz' added. It
 * works lazily, one stream each time the consumer asks for the next. Each input is fully
 * compressed into a temporary file before it is yielded, so the consumer gets a finished stream
 * that reads from its start. Configure must run first to set the buffer size.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

using Modules.Events;
using Tools;


namespace Modules
{
	public class GZipCompressor : ITransformerModule, IStreamConsumerModule, IStreamProviderModule
	{
		private Dictionary<string, string> arguments;
		private IEnumerable<NamedStream> input;
		private int bufferSize;


		public GZipCompressor (string Id, Dictionary<string, string> Arguments)
		{
			this.Id = Id;
			arguments = Arguments;
		}


		public string Id { get; private set; }

		public event TransformerEventHandler BeginningTransformDataStream;


		public void Configure ()
		{
			bufferSize = int.Parse (arguments["BufferSize"]);
		}


		public void SetInputStream (string Name, IEnumerable<NamedStream> Stream)
		{
			Assertions.Assert (Name == "Input", new UserInputException ("the module '{0}' has no input stream '{1}'", Id, Name));
			input = Stream;
		}


		public IEnumerable<NamedStream> GetOutputStream (string Name)
		{
			Assertions.Assert (Name == "Output", new UserInputException ("the module '{0}' has no output stream '{1}'", Id, Name));
			return Compress ();
		}


		private IEnumerable<NamedStream> Compress ()
		{
			foreach (NamedStream thisStream in input)
			{
				BeginningTransformDataStream?.Invoke (this, thisStream);
				// DeleteOnClose removes the temporary file once the consumer disposes the yielded
				// stream.
				Stream compressed = new FileStream (Path.GetTempFileName (), FileMode.Open, FileAccess.ReadWrite, FileShare.None, bufferSize, FileOptions.DeleteOnClose);
				using (thisStream.Stream)
				using (GZipStream gzip = new GZipStream (compressed, CompressionMode.Compress, true))
					thisStream.Stream.CopyTo (gzip, bufferSize);
				// Rewinds the stream so the consumer reads the compressed data from its first
				// byte.
				compressed.Position = 0;
				yield return new NamedStream { Name = thisStream.Name + ".gz", Stream = compressed };
			}
		}


		public void Dispose ()
		{
		}
	}
}
