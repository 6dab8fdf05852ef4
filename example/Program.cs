// Example host: seats the players of a file on servers and runs the plug-in until a line is entered.
using SharedLibraryCore;
using SharedLibraryCore.Database.Models;
using SharedLibraryCore.Interfaces;

var servers = new List<Server>();
// Each non-blank line of the file named by the first argument holds seven space-separated fields:
// endpoint, game, gametype, player name, ping, permission level and seconds connected, as in "1 T6
// zclassic P1 250 User 90".
foreach (string line in File.ReadAllLines(args[0]).Where(line => line.Trim() != ""))
{
    string[] fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    long endPoint = long.Parse(fields[0]);
    // Lines that share an endpoint seat their players on one server, and only the first such line
    // sets its game and gametype.
    Server server = servers.FirstOrDefault(s => s.EndPoint == endPoint);
    if (server == null)
        servers.Add(server = new Server { EndPoint = endPoint, GameName = Enum.Parse<Server.Game>(fields[1]), Gametype = fields[2], Logger = new ConsoleLogger() });
    server.Clients.Add(new EFClient
    {
        Name = fields[3],
        Ping = int.Parse(fields[4]),
        Level = Enum.Parse<EFClient.Permission>(fields[5]),
        ConnectionTime = DateTime.UtcNow.AddSeconds(-int.Parse(fields[6])),
        State = EFClient.ClientState.Connected,
        CurrentServer = server
    });
}

IPlugin plugin = new PingLimiter.PingLimiter(new ConfigurationHandlerFactory());
await plugin.OnLoadAsync(new Manager(servers));
Console.ReadLine();
await plugin.OnUnloadAsync();
