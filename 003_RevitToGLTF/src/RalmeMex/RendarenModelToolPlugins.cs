/*
 * Launches an external tool as a child process that connects back over a loopback TCP socket, then
 * exchanges newline-delimited JSON messages with it. Start opens a listener on a free port, runs
 * the executable with that port, accepts its connection and starts a background reader loop.
 * SendAndReceive tags each request with a new sequence number and parks a TaskCompletionSource in
 * _pending; the reader completes it when a reply with the same seq arrives, and fails the
 * leftovers when the stream ends. The typed methods deserialize the reply payload, and Start must
 * finish before any of them can send.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CommomHelper;
using Newtonsoft.Json;


namespace RalmeMex
{
    public class RendarenModelToolPlugins : IDisposable
    {
        #region private fields

        /// <summary>
        /// Values sent in Message.Op, one per typed request method below.
        /// </summary>
        private class OperationType
        {
            public const string Optimize = "optimize";
            public const string Progress = "progress";
            public const string GetPreview = "getPreview";
            public const string Clear = "clear";
        }

        /// <summary>
        /// Int counter whose increment, decrement, read and write go through Interlocked, so
        /// several threads can share it; the Value property reads and writes the field directly
        /// instead.
        /// </summary>
        private class AtomicInteger
        {
            public AtomicInteger(int initialValue)
            {
                _value = initialValue;
            }

            public int Value { get => _value; set => _value = value; }

            public int IncrementAndGet()
            {
                return Interlocked.Increment(ref _value);
            }

            public int DecrementAndGet()
            {
                return Interlocked.Decrement(ref _value);
            }

            public int Get()
            {
                // Comparing with 0 and writing 0 changes nothing in any case, so this is an atomic
                // read of the current value.
                return Interlocked.CompareExchange(ref _value, 0, 0);
            }


            public void Set(int newValue)
            {
                Interlocked.Exchange(ref _value, newValue);
            }

            private int _value;
        }

        #endregion private fields

        public enum MessageType
        {
            Request = 0,
            Response = 1,
        };

        /// <summary>
        /// One JSON line on the wire; Seq pairs a response with its request, and Payload holds the
        /// argument as its own JSON text.
        /// </summary>
        public record Message
        {
            [JsonProperty("type")] public MessageType Type { get; set; }
            [JsonProperty("op")] public string? Op { get; set; }
            [JsonProperty("seq")] public int Seq { get; set; }
            [JsonProperty("payload")] public string? Payload { get; set; }
        }

        public record OptimizeParam
        {
            [JsonProperty("input")] public string? Input { get; set; }
            [JsonProperty("output")] public string? Output { get; set; }
            [JsonProperty("options")] public OptimizeOptions? Options { get; set; }
        }

        public record OptimizeOptions
        {
            [JsonProperty("join")] public bool Join { get; set; }
            [JsonProperty("instance")] public bool Instance { get; set; }

            public OptimizeOptions(bool join = true, bool instance = true)
            {
                Join = join;
                Instance = instance;
            }
        }

        public record OptimizeProgress
        {
            [JsonProperty("done")] public bool Done { get; set; }
            [JsonProperty("items")] public OptimizeStatus[]? Items { get; set; }
        }

        public record OptimizeStatus
        {
            [JsonProperty("uid")] public string? Uid { get; set; }
            [JsonProperty("status")] public string? Status { get; set; }
            [JsonProperty("done")] public bool Done { get; set; }
        }

        public record CommonStatus
        {
            [JsonProperty("status")] public string? Status { get; set; }
        }

        public record PreviewData
        {
            [JsonProperty("url")] public string? Url { get; set; }
        }

        /// <summary>
        /// Requests still waiting for a reply, keyed by seq; entries are added in SendAndReceive
        /// and removed by the reader loop or by its continuation when the connection ends.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Message>> _pending = new();
        /// <summary>
        /// Starts at 0, so the first request gets seq 1.
        /// </summary>
        private readonly AtomicInteger _seq = new(0);

        public RendarenModelToolPlugins()
        {
        }

        public async Task<RendarenModelToolPlugins> Start()
        {
            // Port 0 lets the OS choose a free port; reading LocalEndpoint after Start gives the
            // real one, e.g. 51234, which the tool receives as "--port 51234".
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var port = ((IPEndPoint)server.LocalEndpoint).Port;
            Console.WriteLine($"Server started on {port}");

            var execFile = ResolveExec();
            var process = new Process();
            process.StartInfo.FileName = execFile;
            process.StartInfo.Arguments = $"--mode server --port {port}";
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.CreateNoWindow = true;
            // Only this last value takes effect, and CreateNoWindow is applied only when
            // UseShellExecute is false.
            process.StartInfo.UseShellExecute = false;
            // A tool that can't start leaves no listener open behind it.
            try { process.Start(); }
            catch { server.Stop(); throw; }
            // Waits with no timeout for a connection; the first client accepted is taken as the
            // tool.
            var client = await server.AcceptTcpClientAsync();
            var stream = client.GetStream();

            _process = process;
            _server = server;
            _client = client;
            _stream = stream;
            // The writer shares the stream with the reader below; SendAndReceive locks it so
            // writes don't interleave.
            _writer = new StreamWriter(stream);

            // Runs on the thread pool and is not awaited, so Start returns as soon as the loop is
            // scheduled; ReadLine returns null at end of stream, which ends the loop.
            Task.Run(()=>
            {
                Console.WriteLine($"thread {Environment.CurrentManagedThreadId}");
                if (!stream.CanRead) { return; }
                using var reader = new StreamReader(stream);
                while (true)
                {
                    var line = reader.ReadLine();
                    if(line == null) { break; }
                    // Blank lines are skipped, and lines that are not valid JSON are echoed with a
                    // "- " prefix so they don't stop the loop.
                    if(line.Length == 0) { continue; }
                    try
                    {
                        var received = JsonConvert.DeserializeObject<Message>(line);
                        if (received != null)
                        {
                            Console.WriteLine($"response: {JsonConvert.SerializeObject(received)}");
                            // A reply whose seq is not pending finds nothing and is dropped; the
                            // Type field is not checked.
                            _pending.TryRemove(received.Seq, out var taskSource);
                            taskSource?.TrySetResult(received);
                        }
                    }
                    catch (JsonException)
                    {
                        Console.WriteLine($"- {line}");
                    }
                }
            }).ContinueWith(_ =>
            {
                // The connection is closed, so the requests still waiting get no reply: they fail.
                foreach (var seq in _pending.Keys)
                    if (_pending.TryRemove(seq, out var pending)) pending.TrySetException(new IOException("Connection closed"));
            });
            return this;
        }

        public Task<Message> SendAndReceive(string op, object? payload)
        {
            // Before Start has set the writer, the call returns a faulted task instead of
            // throwing.
            if (_writer == null) { return Task.FromException<Message>(new Exception("NotReady")); }
            var seq = _seq.IncrementAndGet();
            var req = new TaskCompletionSource<Message>();
            // Registered before the line is written, so a fast reply always finds its entry.
            _pending[seq] = req;

            string? pl = null;
            if (payload != null)
            {
                pl = JsonConvert.SerializeObject(payload);
            }

            var message = new Message
            {
                Type = MessageType.Request,
                Op = op,
                Seq = seq
            };
            // The payload is stored as a JSON string, so on the wire it appears escaped inside the
            // outer message.
            if (pl != null)
            {
                message.Payload = JsonConvert.SerializeObject(payload);
            }

            var line = JsonConvert.SerializeObject(message);
            // The lock keeps lines sent from several threads (Await's timer, the caller) whole.
            lock (_writer)
            {
                _writer.WriteLine(line);
                _writer.Flush();
            }

            return req.Task;
        }

        public async Task<OptimizeStatus[]> Optimize(OptimizeParam[] param)
        {
            var received = await SendAndReceive(OperationType.Optimize, param);
            // A reply without payload yields an empty array instead of null.
            return received?.Payload == null ? Array.Empty<OptimizeStatus>() : JsonConvert.DeserializeObject<OptimizeStatus[]>(received.Payload);
        }

        public async Task<OptimizeProgress?> Progress()
        {
            var received = await SendAndReceive(OperationType.Progress, null);
            // Null when the reply has no payload.
            return received?.Payload == null ? null : JsonConvert.DeserializeObject<OptimizeProgress>(received.Payload);
        }

        /// <summary>
        /// Polls progress every 250 ms and completes with true only once the tool reports Done, or
        /// fails with the error of a failed poll; either way the timer is disposed.
        /// </summary>
        public async Task<Boolean> Await()
        {
            var tcs = new TaskCompletionSource<Boolean>();

            // The timer repeats by default, and the async handler doesn't block it, so polls can
            // overlap, each with its own seq; a poll already in flight may still finish after
            // disposal, which is why both outcomes use TrySet.
            var timer = new System.Timers.Timer(250);
            timer.Elapsed += async (_, args) =>
            {
                try
                {
                    var res = await Progress();
                    // A null result or Done false keeps the timer running for the next tick.
                    if (res?.Done ?? false)
                    {
                        timer.Dispose();
                        tcs.TrySetResult(true);
                    }
                }
                catch (Exception e)
                {
                    WriteHelper.Log("Await(): " + e.Message, "error");
                    timer.Dispose();
                    tcs.TrySetException(e);
                }
            };
            timer.Start();

            return await tcs.Task;
        }

        public async Task<string?> GetPreview()
        {
            var received = await SendAndReceive(OperationType.GetPreview, null);
            var res = received?.Payload == null ? null : JsonConvert.DeserializeObject<PreviewData>(received.Payload);
            return res?.Url;
        }

        public async Task<Boolean> Clear()
        {
            var received = await SendAndReceive(OperationType.Clear, null);
            // True only for a payload whose status is exactly "ok".
            if (received?.Payload == null) return false;
            var res = JsonConvert.DeserializeObject<CommonStatus>(received.Payload);
            return res?.Status == "ok";
        }

        /// <summary>
        /// Has no await, so it runs to the end synchronously; closing the client ends the reader
        /// loop, and its continuation then fails any requests still pending.
        /// </summary>
        public async void Dispose()
        {
            Console.WriteLine("stream: " + _stream?.CanRead);
            // Disposes _client right away (a null client is allowed), which also closes its
            // stream.
            using (_client) ;
            Console.WriteLine("client: " + _client?.Connected);
            try
            {
                _server?.Stop();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            try
            {
                // Kill can throw, for instance when the process has already exited; the error is
                // logged so disposal continues.
                _process?.Kill();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            _process?.Dispose();
            GC.SuppressFinalize(this);
        }

        private string? ResolveExec()
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The executable is expected one directory above the folder of this assembly.
            return Path.Combine(dir, @"../rendaren-model-tool.exe");
        }

        public Process _process;
        private TcpListener _server;
        private TcpClient? _client;
        /// <summary>
        /// Read only by the log line in Dispose; the reader and writer hold their own reference to
        /// the stream.
        /// </summary>
        private NetworkStream _stream;
        private StreamWriter _writer;
    }
}
