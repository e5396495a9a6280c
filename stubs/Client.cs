// Stand-in for the game's client API and for one player's client: it runs the client-side mod
// systems, their dialogs, hotkeys and tick listeners, and shows chat lines in the player's chat.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Client;
using Vintagestory.Server;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI
    {
        ILogger Logger { get; }
        ClientMain Network { get; }
        ClientMain Gui { get; }
        ClientMain Input { get; }
        ClientMain World { get; }
        EventAPI Event { get; }
        void ShowChatMessage(string message);
    }

    public enum GlKeys { BackSlash }

    public enum HotkeyType { CharacterControls }
}

namespace Vintagestory.Client
{
    public class ClientMain : ICoreClientAPI
    {
        private class HotKey
        {
            public GlKeys Key;
            public Func<GlKeys, bool> Handler;
        }

        private readonly ServerPlayer player;
        private readonly List<ModSystem> systems;
        private readonly Dictionary<string, ClientNetworkChannel> channels = new Dictionary<string, ClientNetworkChannel>();
        private readonly Dictionary<string, HotKey> hotkeys = new Dictionary<string, HotKey>();

        public ServerMain Server { get; }
        public ILogger Logger { get; }
        public ClientMain Network => this;
        public ClientMain Gui => this;
        public ClientMain Input => this;
        public ClientMain World => this;
        public EventAPI Event { get; }
        public IPlayer Player => player;
        public IPlayer[] AllOnlinePlayers => Server.OnlinePlayers;
        /// <summary>
        /// Every dialog that a mod registered, open or not, in order.
        /// </summary>
        public List<GuiDialog> Dialogs { get; } = new List<GuiDialog>();

        /// <summary>
        /// Starts every client-side mod system of the server's mods for this player.
        /// </summary>
        public ClientMain(ServerMain server, ServerPlayer player)
        {
            Server = server;
            this.player = player;
            string prefix = "[" + player.PlayerName + "'s client] ";
            Logger = new Vintagestory.Server.Logger(server.LogLines, prefix);
            Event = new EventAPI(() => server.ElapsedMilliseconds);
            systems = server.Mods.Where(m => m.info.Side != EnumAppSide.Server)
                .SelectMany(m => ServerMain.CreateSystems(m.assembly, m.info, EnumAppSide.Client, server.LogLines, prefix)).ToList();
            foreach (var system in systems) system.StartClientSide(this);
        }

        public IClientNetworkChannel RegisterChannel(string channelName)
            => channels[channelName] = new ClientNetworkChannel(channelName, this);

        internal void Receive(Packet packet)
        {
            if (!channels.TryGetValue(packet.Channel, out var channel))
                throw new InvalidOperationException($"{player.PlayerName}'s client has no channel {packet.Channel}.");
            channel.Receive(packet);
        }

        public void RegisterDialog(GuiDialog dialog) => Dialogs.Add(dialog);

        /// <summary>
        /// The bounds argument is ignored in this stub, so the composer carries no layout, while
        /// the game's CreateCompo sizes and places the dialog from those bounds.
        /// </summary>
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(dialogName);

        /// <summary>
        /// The name and type arguments are dropped in this stub, while the game shows the name in
        /// its controls settings and uses the type to group the hotkey there.
        /// </summary>
        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type)
            => hotkeys[hotkeyCode] = new HotKey { Key = key };

        public void SetHotKeyHandler(string hotkeyCode, Func<GlKeys, bool> handler) => hotkeys[hotkeyCode].Handler = handler;

        /// <summary>
        /// The player presses a key: the handler of each hotkey on that key runs.
        /// </summary>
        public void PressKey(GlKeys key)
        {
            foreach (var hotkey in hotkeys.Values.Where(h => h.Key == key).ToList()) hotkey.Handler?.Invoke(key);
        }

        public void ShowChatMessage(string message) => player.SendMessage(0, message, EnumChatType.CommandSuccess);

        public void Dispose()
        {
            foreach (var system in systems) system.Dispose();
        }
    }
}
