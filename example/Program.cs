// The host's part on the game stand-in: starts the server on DATA_DIR with both mods, then runs
// one host command a line from standard input (see README.md) and prints what follows each.
using Vintagestory.Server;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- DATA_DIR [SPAWN_RADIUS]");
    return 1;
}

var server = new ServerMain(args[0]);
if (args.Length > 1) server.Config["spawnRadius"] = int.Parse(args[1]);
server.RegisterItem("game:gear-temporal");
server.RegisterItem("game:bread");
server.RegisterItem("game:flint");
server.RegisterBlock("game:torch");
server.RegisterBlock("game:cobblestone");

var host = new HostCommands(server);
server.Start(typeof(ShadowGuilds.GuildServerSystem).Assembly, typeof(WelteRix.WelteRix).Assembly);
Console.Write(host.Run(""));

string line;
bool stopped = false;
while (!stopped && (line = Console.ReadLine()) != null)
{
    try
    {
        Console.Write(host.Run(line));
        stopped = line.Trim() == "quit";
    }
    catch (Exception e)
    {
        Console.WriteLine("Error: " + e.Message);
    }
}
if (!stopped) Console.Write(host.Run("quit"));
return 0;
