// Stand-in for the game's server: it loads the mods, keeps the players, the clock, the world save
// and the terrain, and gives the mods the server API. Nothing is drawn or simulated beyond what the
// mods call.
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Client;

namespace Vintagestory.Server
{
    public class ServerMain : ICoreServerAPI
    {
        /// <summary>
        /// The map is MapSize blocks wide on x and z, so its middle is at MapSize / 2.
        /// </summary>
        public const int MapSize = 1024000;

        public static ILogger Logger { get; private set; }

        public SaveGame SaveGameData;
        public PlayerSpawnPos mapMiddleSpawnPos = new PlayerSpawnPos { x = MapSize / 2, z = MapSize / 2 };

        public string DataBasePath { get; }
        public string CurrentWorldName { get; }
        // The server is its own world and world manager.
        public ServerMain Server => this;
        public ServerMain World => this;
        public ServerMain WorldManager => this;
        public ServerEvents Event { get; }
        public ServerNetwork Network { get; }
        ILogger ICoreAPI.Logger => Logger;
        public Random Rand { get; } = new Random();
        public WorldConfig Config { get; } = new WorldConfig();
        public SaveGame SaveGame => SaveGameData;
        public EntityPos DefaultSpawnPosition => EntityPosFromSpawnPos(mapMiddleSpawnPos);

        /// <summary>
        /// Every log line of the server, its mods and the clients, in order.
        /// </summary>
        public List<string> LogLines { get; } = new List<string>();
        /// <summary>
        /// Every player that joined since the start, online or not.
        /// </summary>
        public Dictionary<string, ServerPlayer> Players { get; } = new Dictionary<string, ServerPlayer>();
        internal readonly List<(Assembly assembly, ModInfo info)> Mods = new List<(Assembly, ModInfo)>();

        private readonly List<ServerPlayer> online = new List<ServerPlayer>();
        private readonly List<ModSystem> systems = new List<ModSystem>();
        private readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
        private readonly Dictionary<string, Block> blocks = new Dictionary<string, Block>();
        private readonly HashSet<(int, int)> loadedColumns = new HashSet<(int, int)>();
        private List<(int cx, int cz, ChunkLoadOptions options)> columnsToLoad = new List<(int, int, ChunkLoadOptions)>();
        private readonly Queue<Action> deliveries = new Queue<Action>();
        private readonly List<Thread> threads = new List<Thread>();
        private readonly ManualResetEvent stopping = new ManualResetEvent(false);
        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Opens the world save in dataPath/Saves, or makes a new world with a random seed.
        /// </summary>
        public ServerMain(string dataPath)
        {
            DataBasePath = Path.GetFullPath(dataPath);
            CurrentWorldName = Path.Combine(DataBasePath, "Saves", "default.vcdbs");
            Logger = new Logger(LogLines, "");
            Event = new ServerEvents(() => ElapsedMilliseconds);
            Network = new ServerNetwork(this);
            SaveGameData = File.Exists(CurrentWorldName)
                ? JsonConvert.DeserializeObject<SaveGame>(File.ReadAllText(CurrentWorldName))
                : new SaveGame { Seed = Rand.Next() };
        }

        public long ElapsedMilliseconds => clock.ElapsedMilliseconds;

        public void RegisterItem(string code) => items[new AssetLocation(code).ToString()] = new Item { Code = new AssetLocation(code) };
        public void RegisterBlock(string code) => blocks[new AssetLocation(code).ToString()] = new Block { Code = new AssetLocation(code) };
        public Item GetItem(AssetLocation code) => items.GetValueOrDefault(code.ToString());
        public Block GetBlock(AssetLocation code) => blocks.GetValueOrDefault(code.ToString());

        // ---- mods ----

        /// <summary>
        /// Loads every ModSystem class of each mod assembly, with Mod.Info from the modinfo.json it
        /// embeds; those that want the server side start, in order.
        /// </summary>
        public void Start(params Assembly[] modAssemblies)
        {
            foreach (var assembly in modAssemblies)
            {
                using var stream = assembly.GetManifestResourceStream("modinfo.json")
                    ?? throw new InvalidOperationException(assembly.GetName().Name + " has no modinfo.json");
                var info = JsonConvert.DeserializeObject<ModInfo>(new StreamReader(stream).ReadToEnd());
                Mods.Add((assembly, info));
                if (info.Side != EnumAppSide.Client) systems.AddRange(CreateSystems(assembly, info, EnumAppSide.Server, LogLines, ""));
            }
            foreach (var system in systems) system.StartServerSide(this);
        }

        internal static IEnumerable<ModSystem> CreateSystems(Assembly assembly, ModInfo info, EnumAppSide side, List<string> log, string logPrefix)
        {
            var mod = new Mod { Info = info, Logger = new Logger(log, logPrefix + "[" + info.ModID + "] ") };
            foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract))
            {
                var system = (ModSystem)Activator.CreateInstance(type);
                system.Mod = mod;
                if (system.ShouldLoad(side)) yield return system;
            }
        }

        public T LoadModConfig<T>(string filename)
        {
            string path = Path.Combine(DataBasePath, "ModConfig", filename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public void StoreModConfig<T>(T config, string filename)
        {
            Directory.CreateDirectory(Path.Combine(DataBasePath, "ModConfig"));
            File.WriteAllText(Path.Combine(DataBasePath, "ModConfig", filename), JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        // ---- players ----

        public IPlayer PlayerByUid(string playerUid)
        {
            lock (online) return online.FirstOrDefault(p => p.PlayerUID == playerUid);
        }

        public IPlayer[] OnlinePlayers
        {
            get { lock (online) return online.ToArray(); }
        }

        public ServerPlayer OnlinePlayer(string name)
            => (ServerPlayer)OnlinePlayers.FirstOrDefault(p => p.PlayerName == name)
               ?? throw new InvalidOperationException(name + " is not online.");

        /// <summary>
        /// A player connects: one new to the save game is created in it, one new since the start
        /// is placed at their spawn; then their client starts, and PlayerCreate (for a new player),
        /// PlayerJoin and PlayerNowPlaying follow.
        /// </summary>
        public ServerPlayer Join(string name)
        {
            if (OnlinePlayers.Any(p => p.PlayerName == name)) throw new InvalidOperationException(name + " is already online.");
            string uid = "uid-" + name;
            bool created = !SaveGameData.Players.ContainsKey(uid);
            if (created) SaveGameData.Players[uid] = new Dictionary<string, string>();
            bool seen = Players.TryGetValue(uid, out var player);
            if (!seen) Players[uid] = player = new ServerPlayer(uid, name, SaveGameData.Players[uid]);
            lock (online) online.Add(player);
            if (!seen) player.Entity.Pos.SetPos(GetSpawnPosition(uid, false).XYZ);
            player.Client = new ClientMain(this, player);
            if (created) Event.PlayerCreate?.Invoke(player);
            Event.PlayerJoin?.Invoke(player);
            Event.PlayerNowPlaying?.Invoke(player);
            return player;
        }

        public void Leave(string name)
        {
            var player = OnlinePlayer(name);
            Event.PlayerDisconnect?.Invoke(player);
            player.Client.Dispose();
            player.Client = null;
            lock (online) online.Remove(player);
        }

        public void Die(string name)
        {
            var player = OnlinePlayer(name);
            player.Entity.Alive = false;
            Event.PlayerDeath?.Invoke(player, new DamageSource());
        }

        public void Respawn(string name)
        {
            var player = OnlinePlayer(name);
            player.Entity.Alive = true;
            player.Entity.Pos.SetPos(GetSpawnPosition(player.PlayerUID, false).XYZ);
            Event.PlayerRespawn?.Invoke(player);
        }

        public void BroadcastMessageToAllGroups(string message, EnumChatType type, string data)
        {
            foreach (ServerPlayer player in OnlinePlayers) player.SendMessage(0, message, type);
        }

        // ---- spawn ----

        /// <summary>
        /// Where a player spawns; this stand-in knows no beds, so it is always the map middle.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FuzzyEntityPos GetSpawnPosition(string playerUID, bool onlyGlobalDefaultSpawn)
            => EntityPosFromSpawnPos(mapMiddleSpawnPos);

        /// <summary>
        /// The middle of the block at the spawn's y; with no y the player stands on the ground.
        /// </summary>
        private FuzzyEntityPos EntityPosFromSpawnPos(PlayerSpawnPos pos)
            => new FuzzyEntityPos { X = pos.x + 0.5, Y = pos.y ?? TerrainHeight(pos.x, pos.z) + 1, Z = pos.z + 0.5 };

        // ---- terrain ----

        /// <summary>
        /// The y of the top block of the column at x, z: rolling hills shaped by the world seed.
        /// </summary>
        public int TerrainHeight(int x, int z)
            => 110 + (int)(12 * Math.Sin((x + SaveGameData.Seed % 1000) / 60.0) + 8 * Math.Cos((z - SaveGameData.Seed % 700) / 45.0));

        /// <summary>
        /// The column loads on a later tick, which then calls OnLoaded.
        /// </summary>
        public void LoadChunkColumnPriority(int chunkX, int chunkZ, ChunkLoadOptions options)
            => columnsToLoad.Add((chunkX, chunkZ, options));

        /// <summary>
        /// Null while the chunk column at x, z (32 blocks a side) is not loaded.
        /// </summary>
        public int? GetSurfacePosY(int x, int z)
            => loadedColumns.Contains((x >> 5, z >> 5)) ? TerrainHeight(x, z) : null;

        // ---- game loop ----

        public void AddServerThread(string threadName, IAsyncServerSystem system)
        {
            var thread = new Thread(() =>
            {
                do
                {
                    try { system.OnSeparateThreadTick(); }
                    catch (Exception e) { Logger.Error(e); }
                } while (!stopping.WaitOne(system.OffThreadInterval()));
                system.ThreadDispose();
            }) { Name = threadName, IsBackground = true };
            threads.Add(thread);
            thread.Start();
        }

        /// <summary>
        /// Queues a packet's delivery, as if it were on its way over the network.
        /// </summary>
        internal void Send(Action delivery) => deliveries.Enqueue(delivery);

        internal void Receive(ServerPlayer from, Packet packet)
        {
            if (!Network.Channels.TryGetValue(packet.Channel, out var channel))
                throw new InvalidOperationException($"The server has no channel {packet.Channel}.");
            channel.Receive(from, packet);
        }

        /// <summary>
        /// Delivers every packet on its way, and those that their handlers send.
        /// </summary>
        public void Deliver()
        {
            while (deliveries.Count > 0) deliveries.Dequeue()();
        }

        /// <summary>
        /// One turn of the game loop: due timers of the server and the clients, chunk columns
        /// asked for before this turn, packets.
        /// </summary>
        public void Tick()
        {
            Event.Tick();
            foreach (ServerPlayer player in OnlinePlayers) player.Client?.Event.Tick();
            var loading = columnsToLoad;
            columnsToLoad = new List<(int, int, ChunkLoadOptions)>();
            foreach (var (cx, cz, options) in loading)
            {
                loadedColumns.Add((cx, cz));
                options.OnLoaded?.Invoke();
            }
            Deliver();
        }

        /// <summary>
        /// Runs the game loop for that many seconds of real time.
        /// </summary>
        public void Wait(double seconds)
        {
            long end = ElapsedMilliseconds + (long)(seconds * 1000);
            do
            {
                Tick();
                Thread.Sleep(20);
            } while (ElapsedMilliseconds < end);
            Tick();
        }

        /// <summary>
        /// Writes the save game, with the players' mod data, to the world file.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CurrentWorldName));
            File.WriteAllText(CurrentWorldName, JsonConvert.SerializeObject(SaveGameData, Formatting.Indented));
        }

        /// <summary>
        /// Saves, then resumes the game.
        /// </summary>
        public void SaveAndResume()
        {
            Save();
            Event.ServerResume?.Invoke();
        }

        /// <summary>
        /// Disposes every mod system of the clients and the server, ends the server threads and
        /// saves the world.
        /// </summary>
        public void Stop()
        {
            foreach (ServerPlayer player in OnlinePlayers) player.Client?.Dispose();
            foreach (var system in systems) system.Dispose();
            stopping.Set();
            foreach (var thread in threads) thread.Join();
            Save();
        }
    }

    public class WorldConfig : Dictionary<string, int>
    {
        public int GetAsInt(string key, int defaultValue = 0) => TryGetValue(key, out int value) ? value : defaultValue;
    }

    /// <summary>
    /// Everything the world file keeps: the seed, the mods' stored data and each player's mod
    /// data, as serialized copies.
    /// </summary>
    public class SaveGame
    {
        public int Seed { get; set; }
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, Dictionary<string, string>> Players { get; set; } = new Dictionary<string, Dictionary<string, string>>();

        public void StoreData<T>(string key, T data) => Data[key] = JsonConvert.SerializeObject(data);

        public T GetData<T>(string key, T defaultValue = default)
            => Data.TryGetValue(key, out var json) ? JsonConvert.DeserializeObject<T>(json) : defaultValue;
    }

    public class ServerPlayer : IServerPlayer
    {
        private readonly Dictionary<string, string> modData;

        public string PlayerUID { get; }
        public string PlayerName { get; }
        public EntityPlayer Entity { get; } = new EntityPlayer();
        public ServerPlayer WorldData => this;
        public ServerPlayer InventoryManager => this;
        public List<ItemStack> Inventory { get; } = new List<ItemStack>();
        /// <summary>
        /// The lines this player's chat shows; the server's threads may add to it.
        /// </summary>
        public List<string> Chat { get; } = new List<string>();
        /// <summary>
        /// The player's client while they are online.
        /// </summary>
        public ClientMain Client { get; internal set; }
        public event EntityActionDelegate InWorldAction;

        public ServerPlayer(string uid, string name, Dictionary<string, string> modData)
        {
            PlayerUID = uid;
            PlayerName = name;
            this.modData = modData;
        }

        public bool TryGiveItemstack(ItemStack stack, bool slotNotifyEffect)
        {
            Inventory.Add(stack);
            return true;
        }

        public void SetModData<T>(string key, T data) => modData[key] = JsonConvert.SerializeObject(data);

        public T GetModData<T>(string key, T defaultValue = default)
            => modData.TryGetValue(key, out var json) ? JsonConvert.DeserializeObject<T>(json) : defaultValue;

        public void SendMessage(int groupId, string message, EnumChatType chatType)
        {
            lock (Chat) Chat.Add(message);
        }

        public void SendIngameError(string code, string message) => SendMessage(0, code + ": " + message, EnumChatType.CommandError);

        /// <summary>
        /// The player starts an action, such as a step or a click.
        /// </summary>
        public void Act(EnumEntityAction action)
        {
            var handling = EnumHandling.PassThrough;
            InWorldAction?.Invoke(action, true, ref handling);
        }
    }

    public class Logger : ILogger
    {
        private readonly List<string> lines;
        private readonly string prefix;

        public Logger(List<string> lines, string prefix)
        {
            this.lines = lines;
            this.prefix = prefix;
        }

        private void Add(string level, string format, object[] args)
        {
            string text = args.Length == 0 ? format : string.Format(format, args);
            lock (lines) lines.Add(level + ": " + prefix + text);
        }

        public void Debug(string format, params object[] args) => Add("Debug", format, args);
        public void VerboseDebug(string format, params object[] args) => Add("VerboseDebug", format, args);
        public void Notification(string format, params object[] args) => Add("Notification", format, args);
        public void Warning(string format, params object[] args) => Add("Warning", format, args);
        public void Error(string format, params object[] args) => Add("Error", format, args);
        public void Error(Exception e) => Add("Error", e.GetType().Name + ": " + e.Message, Array.Empty<object>());
    }
}
