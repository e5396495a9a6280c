using ShadowGuilds;
using Vintagestory.Server;
using Xunit;

// Harmony patches and the server's logger are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The example's host on a new data folder: both mods, the example's blocks and items, and the
    /// host commands of the README.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("mods-").FullName;
        public ServerMain Server;
        private HostCommands commands;
        private bool running;

        /// <summary>
        /// welteRixJson, when given, is written to ModConfig/WelteRix.json before the start.
        /// </summary>
        public TestHost(string welteRixJson = null, int spawnRadius = 0, bool start = true)
        {
            if (welteRixJson != null) WriteConfig(welteRixJson);
            if (start) Start(spawnRadius);
        }

        public string ConfigPath => Path.Combine(Dir, "ModConfig", "WelteRix.json");

        public void WriteConfig(string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, json);
        }

        public void Start(int spawnRadius = 0)
        {
            Server = new ServerMain(Dir);
            Server.Config["spawnRadius"] = spawnRadius;
            Server.RegisterItem("game:gear-temporal");
            Server.RegisterItem("game:flint");
            Server.RegisterBlock("game:torch");
            commands = new HostCommands(Server);
            Server.Start(typeof(GuildServerSystem).Assembly, typeof(WelteRix.WelteRix).Assembly);
            running = true;
        }

        /// <summary>
        /// Runs host commands, one a line, and gives all they printed.
        /// </summary>
        public string Run(params string[] lines)
        {
            string output = string.Concat(lines.Select(commands.Run));
            if (lines.Contains("quit")) running = false;
            return output;
        }

        public void Restart()
        {
            Run("quit");
            Start();
        }

        public string Screen(string name) => Run("screen " + name);

        public ServerPlayer Player(string name) => Server.Players["uid-" + name];

        public string Chat(string name) => string.Join("\n", Player(name).Chat);

        public string Log() => string.Join("\n", Server.LogLines);

        /// <summary>
        /// The player opens the menu and creates a guild from the Overview tab.
        /// </summary>
        public string CreateGuild(string name, string guild, string tag)
            => Run("key " + name + " BackSlash", $"type {name} newguildname {guild}", $"type {name} newguildtag {tag}",
                "click " + name + " Create Guild");

        /// <summary>
        /// The inviter, menu open, invites the target from the Members tab.
        /// </summary>
        public string Invite(string inviter, string target)
            => Run(Screen(inviter).Contains("<[Members]>") ? "" : "click " + inviter + " Members",
                $"type {inviter} invitename {target}", "click " + inviter + " Invite");

        public void Dispose()
        {
            if (running) Server.Stop();
            Directory.Delete(Dir, true);
        }
    }
}
