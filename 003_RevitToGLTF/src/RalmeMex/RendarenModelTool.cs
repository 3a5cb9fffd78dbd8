/*
 * Starts a helper executable and exchanges newline-delimited JSON messages with it over a loopback
 * TCP connection, pairing each reply with its request by a sequence number. Start opens a listener
 * on a port the OS picks, launches the helper with that port, waits for it to connect, and then
 * runs a background reader that completes waiting requests. SendAndReceive works only after Start
 * has returned, since until then it fails with "NotReady". Optimize, Progress, GetPreview and
 * Clear each send an operation name and turn the JSON text in the reply's Payload into a typed
 * result. Await polls Progress until the batch is done, and Dispose closes the socket, stops the
 * listener and kills the helper.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CommomHelper;
using Timer = System.Timers.Timer;

namespace RalmeMex;

public class RendarenModelTool : IDisposable
{
    /// <summary>
    /// Operation names carried in Message.Op, matched by the helper as exact strings.
    /// </summary>
    private class OperationType
    {
        public const string Optimize = "optimize";

        public const string Progress = "progress";

        public const string GetPreview = "getPreview";

        public const string Clear = "clear";
    }

    public enum MessageType
    {
        Request,
        Response
    }

    /// <summary>
    /// One frame of the protocol, written as a single JSON line. Payload holds JSON text rather
    /// than an object, so results are deserialized in two steps: first the frame, then its Payload.
    /// </summary>
    public record Message
    {
        [JsonPropertyName("type")]
        public MessageType Type { get; set; }

        [JsonPropertyName("op")]
        public string Op { get; set; }

        /// <summary>
        /// The helper must echo this value in its reply, because the reader finds the waiting
        /// request only by Seq.
        /// </summary>
        [JsonPropertyName("seq")]
        public int Seq { get; set; }

        [JsonPropertyName("payload")]
        public string Payload { get; set; }
    }

    /// <summary>
    /// One input/output pair; Optimize sends an array of these as its payload.
    /// </summary>
    public record OptimizeParam
    {
        [JsonPropertyName("input")]
        public string Input { get; set; }

        [JsonPropertyName("output")]
        public string Output { get; set; }

        [JsonPropertyName("options")]
        public OptimizeOptions Options { get; set; }
    }

    public record OptimizeOptions
    {
        [JsonPropertyName("join")]
        public bool Join { get; set; }

        [JsonPropertyName("instance")]
        public bool Instance { get; set; }

        /// <summary>
        /// Both flags default to true, so new OptimizeOptions() turns both on.
        /// </summary>
        public OptimizeOptions(bool join = true, bool instance = true)
        {
            Join = join;
            Instance = instance;
        }
    }

    /// <summary>
    /// Done reports on the whole batch, while each item in Items carries its own Done.
    /// </summary>
    public record OptimizeProgress
    {
        [JsonPropertyName("done")]
        public bool Done { get; set; }

        [JsonPropertyName("items")]
        public OptimizeStatus[] Items { get; set; }
    }

    public record OptimizeStatus
    {
        [JsonPropertyName("uid")]
        public string Uid { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("done")]
        public bool Done { get; set; }
    }

    public record CommonStatus
    {
        [JsonPropertyName("status")]
        public string Status { get; set; }
    }

    public record PreviewData
    {
        [JsonPropertyName("url")]
        public string Url { get; set; }
    }
    
    /// <summary>
    /// Every method except the Value property goes through Interlocked. Get uses
    /// CompareExchange(ref _value, 0, 0), which never changes the value but returns a fresh read.
    /// </summary>
    private class AtomicInteger
    {
        private int _value;

        public int Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public AtomicInteger(int initialValue)
        {
            _value = initialValue;
        }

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
            return Interlocked.CompareExchange(ref _value, 0, 0);
        }

        public void Set(int newValue)
        {
            Interlocked.Exchange(ref _value, newValue);
        }
    }

    public Process _process;

    private TcpListener _server;

    private TcpClient _client;

    private NetworkStream _stream;

    private StreamWriter _writer;

    /// <summary>
    /// Requests waiting for a reply, keyed by their seq number. The reader loop removes an entry
    /// when the matching response arrives; those left when the reader ends fail.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<Message>> _pending = new();
    
    /// <summary>
    /// Starts at 0, so the first request gets seq 1.
    /// </summary>
    private readonly AtomicInteger _seq = new (0);

    public RendarenModelTool()
    {
    }

    public async Task<RendarenModelTool> Start()
    {
        // Port 0 lets the OS choose a free port; the real port is read back from LocalEndpoint and
        // handed to the helper on its command line.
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
        process.StartInfo.UseShellExecute = false;
        // A helper that can't start leaves no listener open behind it.
        try
        {
            process.Start();
        }
        catch
        {
            server.Stop();
            throw;
        }
        // This waits with no timeout for the helper to connect. The fields are set only
        // afterwards, so a call made before this point sees a null _writer.
        var client = await server.AcceptTcpClientAsync();
        var stream = client.GetStream();
        _process = process;
        _server = server;
        _client = client;
        _stream = stream;
        _writer = new StreamWriter(stream);
        // Runs on a thread-pool thread that blocks in ReadLine; the task is not awaited, and its
        // continuation fails every request still waiting.
        _ = Task.Run(() =>
        {
            Console.WriteLine($"thread {Environment.CurrentManagedThreadId}");
            if (!stream.CanRead) return;
            using var reader = new StreamReader(stream);
            while (true)
            {
                var line = reader.ReadLine();
                // ReadLine returns null at end of stream, which means the helper closed the
                // connection.
                if (line == null)
                {
                    break;
                }

                if (line.Length == 0)
                {
                    continue;
                }

                try
                {
                    // Lines that are not valid JSON are logged with a "- " prefix and skipped, so
                    // stray text from the helper does not end the loop.
                    var received = JsonSerializer.Deserialize<Message>(line);
                    if (received != null)
                    {
                        Console.WriteLine("response: " + JsonSerializer.Serialize(received));
                        // A reply whose seq is no longer pending finds nothing to remove, so it is
                        // dropped.
                        _pending.TryRemove(received.Seq, out var newTcs);
                        newTcs?.TrySetResult(received);
                    }
                }
                catch (JsonException)
                {
                    Console.WriteLine("- " + line);
                }
            }
        }).ContinueWith(_ =>
        {
            // The connection is closed: no reply will come for the requests still waiting.
            foreach (var seq in _pending.Keys)
                if (_pending.TryRemove(seq, out var pending)) pending.TrySetException(new IOException("Connection closed"));
        });
        return this;
    }

    public async void Dispose()
    {
        Console.WriteLine($"stream: {_stream?.CanRead.ToString()}");
        // The empty using block only disposes _client, which closes the socket; a null _client is
        // skipped.
        using (_client)
        {
        }

        Console.WriteLine($"client: {_client?.Connected.ToString()}");
        if (_server != null)
        {
            try
            {
                _server.Stop();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        if (_process != null)
        {
            try
            {
                _process.Kill();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The TaskCompletionSource is registered before the line is written, so even an immediate
    /// reply finds its entry. The task completes when a reply with the same seq arrives, or fails
    /// when the connection closes; nothing else times it out. For example, a first call to Progress
    /// writes a line with seq 1, type 0 and a null payload, because the enum is written as a
    /// number.
    /// </summary>
    public Task<Message> SendAndReceive(string op, object payload)
    {
        if (_writer == null)
        {
            return Task.FromException<Message>(new Exception("NotReady"));
        }
        
        var seq = _seq.IncrementAndGet();
        var tcs = new TaskCompletionSource<Message>();
        _pending[seq] = tcs;
        string newPayload = null;
        if (payload != null)
        {
            newPayload = JsonSerializer.Serialize(payload);
        }

        var req = new Message
        {
            Type = MessageType.Request,
            Op = op,
            Seq = seq
        };
        if (newPayload != null)
        {
            req.Payload = JsonSerializer.Serialize(payload);
        }

        var reqJson = JsonSerializer.Serialize(req);
        // The protocol is one JSON message per line, so WriteLine supplies the frame delimiter and
        // Flush pushes it out right away. The lock keeps lines sent from several threads whole.
        lock (_writer)
        {
            _writer.WriteLine(reqJson);
            _writer.Flush();
        }
        return tcs.Task;
    }

    /// <summary>
    /// A reply without a payload gives an empty array rather than null.
    /// </summary>
    public async Task<OptimizeStatus[]> Optimize(OptimizeParam[] param)
    {
        var received = await SendAndReceive(OperationType.Optimize, param);
        return received?.Payload == null
            ? Array.Empty<OptimizeStatus>()
            : JsonSerializer.Deserialize<OptimizeStatus[]>(received.Payload);
    }

    /// <summary>
    /// Returns null when the reply has no payload, which Await treats as not done yet.
    /// </summary>
    public async Task<OptimizeProgress> Progress()
    {
        var received = await SendAndReceive(OperationType.Progress, null);
        return received?.Payload == null
            ? null
            : JsonSerializer.Deserialize<OptimizeProgress>(received.Payload);
    }

    /// <summary>
    /// Polls progress every 250 ms and completes with true once the helper reports done, or fails
    /// with the error of a failed poll. The timer is disposed either way.
    /// </summary>
    public async Task<bool> Await()
    {
        var tcs = new TaskCompletionSource<bool>();
        // Elapsed runs on the thread pool, and the handler is async, so a slow Progress call can
        // overlap the next tick. TrySetResult and TrySetException ignore any completion after the
        // first.
        var timer = new Timer(250);
        timer.Elapsed += async (sender, args) =>
        {
            try
            {
                var res = await Progress();
                // Both a null result and Done == false just wait for the next tick.
                if (!(res?.Done ?? false)) return;
                timer.Dispose();
                tcs.TrySetResult(true);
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

    public async Task<string> GetPreview()
    {
        var received = await SendAndReceive(OperationType.GetPreview, null);
        var res = received?.Payload == null ? null : JsonSerializer.Deserialize<PreviewData>(received.Payload);
        return res?.Url;
    }

    public async Task<bool> Clear()
    {
        var received = await SendAndReceive(OperationType.Clear, null);
        // Gives false both for a missing payload and for any status other than exactly "ok".
        if (received?.Payload == null) return false;
        var res = JsonSerializer.Deserialize<CommonStatus>(received.Payload);
        return res?.Status == "ok";
    }

    private string ResolveExec()
    {
        var assemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        // The helper is looked for one directory above the folder of the running assembly;
        // Path.Combine keeps the ".." and the OS resolves it.
        return Path.Combine(assemblyDir, "../rendaren-model-tool.exe");
    }
}
