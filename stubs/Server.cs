// Stand-in for the game's server API: only the types and members that the two mods use, written
// from their callers.
using Vintagestory.API.Common;
using Vintagestory.Server;

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI
    {
        /// <summary>
        /// The server's data folder: mod configs sit in ModConfig below it, the world in Saves.
        /// </summary>
        string DataBasePath { get; }
        ServerMain Server { get; }
        ServerMain World { get; }
        ServerMain WorldManager { get; }
        ServerEvents Event { get; }
        ServerNetwork Network { get; }
        void BroadcastMessageToAllGroups(string message, EnumChatType type, string data);
    }

    public interface IServerPlayer : IPlayer
    {
        ServerPlayer InventoryManager { get; }
        event EntityActionDelegate InWorldAction;
        void SetModData<T>(string key, T data);
        T GetModData<T>(string key, T defaultValue = default);
        void SendMessage(int groupId, string message, EnumChatType chatType);
        void SendIngameError(string code, string message);
    }

    /// <summary>
    /// Work that runs on a thread of its own, started by AddServerThread.
    /// </summary>
    public interface IAsyncServerSystem
    {
        int OffThreadInterval();
        void OnSeparateThreadTick();
        void ThreadDispose();
    }

    /// <summary>
    /// Tick listeners on the game clock, shared by the server and the clients.
    /// </summary>
    public class EventAPI
    {
        private class Timer
        {
            public Action<float> Handler;
            public int Interval;
            public long Last;
            public bool Repeat;
        }

        private readonly Func<long> clock;
        private readonly Dictionary<long, Timer> timers = new Dictionary<long, Timer>();
        private long nextId;

        public EventAPI(Func<long> clock)
        {
            this.clock = clock;
        }

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
            => Add(onGameTick, millisecondInterval, true);

        public void UnregisterGameTickListener(long listenerId) => timers.Remove(listenerId);

        protected long Add(Action<float> handler, int interval, bool repeat)
        {
            timers[++nextId] = new Timer { Handler = handler, Interval = interval, Last = clock(), Repeat = repeat };
            return nextId;
        }

        /// <summary>
        /// Runs every timer that is due; a one-time timer is removed before its handler runs.
        /// </summary>
        internal void Tick()
        {
            long now = clock();
            foreach (var (id, timer) in timers.ToList())
            {
                if (!timers.ContainsKey(id) || now - timer.Last < timer.Interval) continue;
                float dt = (now - timer.Last) / 1000f;
                timer.Last = now;
                if (!timer.Repeat) timers.Remove(id);
                timer.Handler(dt);
            }
        }
    }

    public class ServerEvents : EventAPI
    {
        public Action<IServerPlayer> PlayerCreate;
        public Action<IServerPlayer> PlayerJoin;
        public Action<IServerPlayer> PlayerNowPlaying;
        public Action<IServerPlayer> PlayerRespawn;
        public Action<IServerPlayer> PlayerDisconnect;
        public Action<IServerPlayer, DamageSource> PlayerDeath;
        public Action ServerResume;

        public ServerEvents(Func<long> clock) : base(clock) { }

        /// <summary>
        /// Runs the handler once, millisecondDelay ms of game time from now.
        /// </summary>
        public long RegisterCallback(Action<float> onTimePassed, int millisecondDelay)
            => Add(onTimePassed, millisecondDelay, false);

        public long RegisterCallback(Action<float> onTimePassed, int millisecondDelay, bool permittable)
            => Add(onTimePassed, millisecondDelay, false);

        public void UnregisterCallback(long callbackId) => UnregisterGameTickListener(callbackId);
    }
}
