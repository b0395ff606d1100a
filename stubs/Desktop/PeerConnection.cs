// Stand-in for the Melratia Desktop app: one accepted pipe connection from the plug-in.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelratiaDesktop
{
    public enum PeerKind { Unknown, Adapter, Host }

    /// <summary>
    /// One line of compact JSON per frame, UTF-8 without a BOM, both ways. The kind is set by the
    /// first frame: <c>is_file_open</c> makes an adapter connection, <c>host_register</c> a
    /// host-control one.
    /// </summary>
    public sealed class PeerConnection
    {
        private readonly NamedPipeServerStream _pipe;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private int _closed;

        internal PeerConnection(int number, NamedPipeServerStream pipe)
        {
            Number = number;
            _pipe = pipe;
            _reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            _writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
        }

        public int Number { get; }
        public PeerKind Kind { get; internal set; }
        public bool IsClosed => Volatile.Read(ref _closed) != 0;
        /// <summary>The handshake nonce once the plug-in's proof verified; null before.</summary>
        public string Nonce { get; internal set; }
        public bool Authenticated => Nonce != null;
        public string FilePath { get; internal set; }
        /// <summary>Answered is_open:false, so this adapter connection holds its file path.</summary>
        public bool HoldsPath { get; internal set; }
        public bool Registered { get; internal set; }
        public bool Present { get; internal set; }

        public string Label => (Kind == PeerKind.Adapter ? "adapter" : Kind == PeerKind.Host ? "host" : "conn") + "#" + Number;

        internal Task<string> ReadLineAsync(CancellationToken ct) => _reader.ReadLineAsync(ct).AsTask();

        internal async Task SendAsync(JObject frame)
        {
            string line = frame.ToString(Formatting.None);
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (IsClosed)
                    throw new IOException(Label + " is closed");
                await _writer.WriteLineAsync(line).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        internal void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0)
                return;
            try { _pipe.Dispose(); } catch (Exception) { }
        }
    }
}
