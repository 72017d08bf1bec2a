// Stands in for a collective: the controller (HTTPS sign-in service with its CA) and its gateways
// (loopback TCP tunnels), with users, identity providers, sites and gateways from collective.json.
// Usage: Collective <controller port> [path of collective.json]
// A line typed on the console pushes a gateway event to the connected sites: "[gateway] event [text]".
using Collective;
using Microsoft.Extensions.Hosting;

// Loads collective.json, then builds Pki, Tokens and the HTTPS controller and starts one Gateway
// per configured gateway. It prints the controller URL, the fingerprints and one profile URL per
// identity provider. A background task passes console lines to HandleLineAsync until input ends or
// quit stops the host. Events go only to connections that hold a session.
if (args.Length < 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("Usage: Collective <controller port> [collective.json]");
    return 2;
}

string dataPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "collective.json");
var data = Data.Load(dataPath);
var pki = new Pki(data.NextCa);
var tokens = new Tokens(data, pki);
string logsFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataPath))!, "logs");
var controller = new Controller(data, pki, tokens, port, logsFolder);
var app = controller.Build();
await app.StartAsync();

var gateways = data.Gateways.Select(g => new Gateway(g, tokens)).ToList();
foreach (var gateway in gateways) gateway.Start();

string fingerprint = Pki.Fingerprint(pki.Ca);
Console.WriteLine($"Controller: {controller.BaseUrl}  CA fingerprint: {fingerprint}");
if (pki.NextCa != null) Console.WriteLine($"Next CA fingerprint: {Pki.Fingerprint(pki.NextCa)}");
Console.WriteLine($"Uploaded logs go to {logsFolder}");
Console.WriteLine("Gateways: " + string.Join(", ", data.Gateways.Select(g => $"{g.Name} {g.Host}")));
foreach (var provider in data.IdentityProviders)
{
    Console.WriteLine($"Profile URL ({provider.Type}): {Events.ProfileUrl(controller.BaseUrl, provider.Name, fingerprint, pki.NextCa == null ? null : Pki.Fingerprint(pki.NextCa))}");
}
Console.WriteLine("Type 'help' for the gateway events.");

_ = Task.Run(async () =>
{
    while (Console.ReadLine() is { } line)
    {
        if (line.Trim() == "quit")
        {
            app.Lifetime.StopApplication();
            break;
        }
        await HandleLineAsync(line);
    }
});

// Ctrl+C, SIGTERM or "quit" ends it; a closed console does not.
await app.WaitForShutdownAsync();
return 0;

async Task HandleLineAsync(string line)
{
    var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (words.Length == 0) return;
    if (words[0] == "help")
    {
        Console.WriteLine("[gateway] <event> [text]  events: " + string.Join(", ", Events.Names));
        Console.WriteLine("totp <user>  prints the user's current TOTP code;  refuse <user>  refuses the user's next sign-in;  next-ca  moves to the next CA;  quit");
        return;
    }
    if (words[0] == "refuse" && words.Length > 1)
    {
        controller.RefuseNextSignIn(words[1]);
        Console.WriteLine($"The next sign-in of {words[1]} is refused.");
        return;
    }
    if (words[0] == "next-ca")
    {
        Console.WriteLine(pki.MoveToNextCa() ? $"The controller's certificate is issued by the next CA ({Pki.Fingerprint(pki.Ca)}) from now on." : "No next CA (\"nextCa\": true in collective.json makes one).");
        return;
    }
    if (words[0] == "totp")
    {
        Console.WriteLine(Events.TotpCode(data, controller, words.ElementAtOrDefault(1)));
        return;
    }

    var targets = gateways;
    var gatewayNamed = gateways.Find(g => g.Info.Name == words[0]);
    if (gatewayNamed != null)
    {
        targets = [gatewayNamed];
        words = (words.ElementAtOrDefault(1) ?? "").Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
    if (words.Length == 0 || !Events.Names.Contains(words[0]))
    {
        Console.WriteLine("Unknown event. Type 'help'.");
        return;
    }

    var connections = targets.SelectMany(g => g.Connections).Where(c => c.HasSession).ToList();
    if (connections.Count == 0) Console.WriteLine("No site is logged in at these gateways.");
    foreach (var connection in connections)
    {
        await connection.PushAsync(words[0], Events.Create(words[0], words.ElementAtOrDefault(1), connection, data, tokens));
    }
}
