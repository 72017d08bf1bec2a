using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Shared.Tests.EndToEnd;

/// <summary>
/// Runs the programs as a user starts them from the README: the controller and gateway stand-in,
/// the driver stand-in and the client service, each on free loopback ports, in a folder of its own.
/// </summary>
public sealed class Programs : IDisposable
{
    private readonly List<Process> _processes = new();
    private readonly StringBuilder _collectiveOutput = new();
    private readonly Process _collective, _driver;

    public string Folder { get; } = Directory.CreateTempSubdirectory("client-e2e-").FullName;
    public int ControllerPort { get; } = FreePort();
    public int DriverPort { get; } = FreePort();
    public int UiPort { get; private set; }
    public Process Service { get; private set; }

    public Programs(Action<JsonNode> changeCollectiveData = null)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "Collective", "collective.json")));
        foreach (var gateway in data["gateways"].AsArray())
        {
            gateway["port"] = FreePort();
        }
        changeCollectiveData?.Invoke(data);
        var dataPath = Path.Combine(Folder, "collective.json");
        File.WriteAllText(dataPath, data.ToJsonString());

        _collective = Start("stubs/Collective/bin/{0}/net10.0/Collective.dll", $"{ControllerPort} {dataPath}", _collectiveOutput);
        WaitFor(() => Output.Contains("Type 'help'") || _collective.HasExited, "the controller stand-in to start", StartSeconds);
        if (_collective.HasExited)
        {
            throw new InvalidOperationException("The controller stand-in stopped: " + Output);
        }
        _driver = Start("stubs/Driver/bin/{0}/net10.0/Driver.dll", $"{DriverPort}", new StringBuilder());
    }

    /// <summary>
    /// A program's first start, with many tests starting theirs at once, can take long.
    /// </summary>
    private const int StartSeconds = 120;

    public static string Root { get; } = FindRoot();

    /// <summary>
    /// The controller and gateway stand-in's process (e.g. to stop or kill it).
    /// </summary>
    public Process Controller => _collective;

    public string Output
    {
        get { lock (_collectiveOutput) return _collectiveOutput.ToString(); }
    }

    public string ProfileUrl(string identityKind) => Output.Split($"Profile URL ({identityKind}): ")[1].Split('\n')[0].Trim();

    /// <summary>
    /// A line typed on the stand-in's console: a gateway event, or "totp user"; on the driver's: "pause" or "resume".
    /// </summary>
    public void Type(string line, bool onDriver = false)
    {
        var console = (onDriver ? _driver : _collective).StandardInput;
        console.WriteLine(line);
        console.Flush();
    }

    /// <summary>
    /// Puts a certificate with its private key into the user certificate store of the service,
    /// whose home is a folder of its own.
    /// </summary>
    public void AddUserCertificate(X509Certificate2 certificate)
    {
        var store = Directory.CreateDirectory(Path.Combine(Folder, "home", ".dotnet", "corefx", "cryptography", "x509stores", "my"));
        File.WriteAllBytes(Path.Combine(store.FullName, certificate.Thumbprint + ".pfx"), certificate.Export(X509ContentType.Pkcs12));
    }

    public void StartService()
    {
        UiPort = FreePort();
        // A restart on the same data folder waits for its own start line.
        var starts = Starts();
        Service = Start("service/bin/{0}/net10.0/client-service.dll",
            $"--data {Path.Combine(Folder, "data")} --ui-port {UiPort} --driver 127.0.0.1:{DriverPort}", new StringBuilder(), Path.Combine(Folder, "home"));
        WaitFor(() => Starts() > starts, "the client service to start", StartSeconds);
    }

    private int Starts() => File.Exists(Path.Combine(Folder, "data", "logs", "client.log"))
        ? ReadServiceLog().Split("Client service started.").Length - 1 : 0;

    public string ReadServiceLog()
    {
        using var stream = new FileStream(Path.Combine(Folder, "data", "logs", "client.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    public void Dispose()
    {
        foreach (var process in _processes.Where(p => !p.HasExited))
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
        }
        try
        {
            Directory.Delete(Folder, recursive: true);
        }
        catch (IOException)
        {
            // a client run in the test process may still be writing there
        }
    }

    public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException($"Waited {seconds}s for {what}.");
            }
            Thread.Sleep(100);
        }
    }

    private Process Start(string dll, string arguments, StringBuilder output, string home = null)
    {
        var configuration = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
        var process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"{Path.Combine(Root, string.Format(dll, configuration))} {arguments}")
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            }
        };
        if (home != null)
        {
            process.StartInfo.Environment["HOME"] = home;
        }
        DataReceivedEventHandler append = (_, e) =>
        {
            lock (output) output.AppendLine(e.Data);
        };
        process.OutputDataReceived += append;
        process.ErrorDataReceived += append;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    private static int _lastPort = 20000 + Random.Shared.Next(10000);

    /// <summary>
    /// A free port below the range the system hands out for outgoing connections, so that no
    /// connection takes it before the program that is given it listens.
    /// </summary>
    private static int FreePort()
    {
        while (true)
        {
            var port = Interlocked.Increment(ref _lastPort);
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }

    private static string FindRoot()
    {
        var folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "Shared.sln")))
        {
            folder = Path.GetDirectoryName(folder);
        }
        return folder;
    }
}

/// <summary>
/// A UI on the Empower link: JSON-RPC requests and notifications, one JSON message a line.
/// </summary>
public sealed class Ui : IDisposable
{
    private readonly TcpClient _client;
    private readonly StreamWriter _writer;
    private readonly Dictionary<int, JsonNode> _answers = new();
    private readonly List<JsonNode> _notifications = new();
    private int _lastId;

    public Ui(int port)
    {
        _client = new TcpClient("127.0.0.1", port);
        var stream = _client.GetStream();
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        var reader = new StreamReader(stream);
        new Thread(() =>
        {
            try
            {
                while (reader.ReadLine() is { } line)
                {
                    var message = JsonNode.Parse(line);
                    lock (_answers)
                    {
                        if (message["method"] != null)
                        {
                            _notifications.Add(message);
                            if (message["id"] != null)
                            {
                                Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = message["id"].DeepClone(), ["result"] = true });
                            }
                        }
                        else
                        {
                            _answers[(int)message["id"]] = message;
                        }
                        Monitor.PulseAll(_answers);
                    }
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Calls a method with named parameters and returns its answer ("result" or "error").
    /// </summary>
    public JsonNode Call(string method, object parameters = null, int seconds = 60)
    {
        var id = Interlocked.Increment(ref _lastId);
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = Params(parameters) });
        lock (_answers)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!_answers.ContainsKey(id))
            {
                if (!Monitor.Wait(_answers, deadline - DateTime.UtcNow))
                {
                    throw new TimeoutException($"No answer to '{method}'.");
                }
            }
            return _answers[id];
        }
    }

    public void Notify(string method, object parameters = null) =>
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = Params(parameters) });

    /// <summary>
    /// The newest state pushed to the UI.
    /// </summary>
    public JsonNode State
    {
        get
        {
            lock (_answers)
            {
                return _notifications.LastOrDefault(n => (string)n["method"] == "currentState")?["params"]?["state"];
            }
        }
    }

    public List<JsonNode> Notifications(string method)
    {
        lock (_answers)
        {
            return _notifications.Where(n => (string)n["method"] == method).Select(n => n["params"]).ToList();
        }
    }

    /// <summary>
    /// Waits until the newest state passes the check, and returns it.
    /// </summary>
    public JsonNode WaitForState(Func<JsonNode, bool> check, string what, int seconds = 60)
    {
        Programs.WaitFor(() => State is { } state && check(state), what, seconds);
        return State;
    }

    public void Dispose() => _client.Dispose();

    private static JsonNode Params(object parameters) =>
        parameters == null ? new JsonArray() : System.Text.Json.JsonSerializer.SerializeToNode(parameters);

    private void Send(JsonNode message)
    {
        lock (_writer)
        {
            _writer.WriteLine(message.ToJsonString());
        }
    }
}
