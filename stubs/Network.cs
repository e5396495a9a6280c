// Stand-in for the game's network channels: packets are protobuf messages, sent through a queue
// that the server's game loop empties, as if they had crossed the network.
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.Client;
using Vintagestory.Server;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// A packet on its way: its channel, the name of its type and its protobuf bytes.
    /// </summary>
    public record Packet(string Channel, string Type, byte[] Data);

    public abstract class NetworkChannel
    {
        public string Name { get; }
        protected readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        protected readonly Dictionary<Type, Delegate> handlers = new Dictionary<Type, Delegate>();

        protected NetworkChannel(string name)
        {
            Name = name;
        }

        protected void Register<T>() => types[typeof(T).FullName] = typeof(T);

        protected Packet Pack<T>(T message)
        {
            if (!types.ContainsKey(typeof(T).FullName))
                throw new InvalidOperationException($"Channel {Name}: message type {typeof(T).Name} is not registered.");
            using var stream = new MemoryStream();
            Serializer.Serialize(stream, message);
            return new Packet(Name, typeof(T).FullName, stream.ToArray());
        }

        /// <summary>
        /// Decodes the packet and finds its handler; a type that this side did not register, or
        /// that has no handler here, fails.
        /// </summary>
        protected (object message, T handler) Unpack<T>(Packet packet) where T : Delegate
        {
            if (!types.TryGetValue(packet.Type, out var type))
                throw new InvalidOperationException($"Channel {Name}: received message type {packet.Type}, which is not registered.");
            if (!handlers.TryGetValue(type, out var handler))
                throw new InvalidOperationException($"Channel {Name}: no handler for message type {type.Name}.");
            return (Serializer.NonGeneric.Deserialize(type, new MemoryStream(packet.Data)), (T)handler);
        }
    }
}

namespace Vintagestory.API.Server
{
    public interface IServerNetworkChannel
    {
        IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public class ServerNetwork
    {
        private readonly ServerMain server;
        internal readonly Dictionary<string, ServerNetworkChannel> Channels = new Dictionary<string, ServerNetworkChannel>();

        public ServerNetwork(ServerMain server)
        {
            this.server = server;
        }

        public IServerNetworkChannel RegisterChannel(string channelName)
            => Channels[channelName] = new ServerNetworkChannel(channelName, server);
    }

    public class ServerNetworkChannel : NetworkChannel, IServerNetworkChannel
    {
        private readonly ServerMain server;

        public ServerNetworkChannel(string name, ServerMain server) : base(name)
        {
            this.server = server;
        }

        public IServerNetworkChannel RegisterMessageType<T>() { Register<T>(); return this; }

        public IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler)
        {
            handlers[typeof(T)] = (Action<IServerPlayer, object>)((player, message) => handler(player, (T)message));
            return this;
        }

        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            var packet = Pack(message);
            // The packet reaches the client only when the server's Deliver drains the queue, on
            // the same thread, not over a connection as in the game; a player with no client by
            // then gets nothing.
            foreach (var player in players) server.Send(() => ((ServerPlayer)player).Client?.Receive(packet));
        }

        internal void Receive(ServerPlayer from, Packet packet)
        {
            var (message, handler) = Unpack<Action<IServerPlayer, object>>(packet);
            handler(from, message);
        }
    }
}

namespace Vintagestory.API.Client
{
    public interface IClientNetworkChannel
    {
        IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(Action<T> handler);
        void SendPacket<T>(T message);
    }

    public class ClientNetworkChannel : NetworkChannel, IClientNetworkChannel
    {
        private readonly ClientMain client;

        public ClientNetworkChannel(string name, ClientMain client) : base(name)
        {
            this.client = client;
        }

        public IClientNetworkChannel RegisterMessageType<T>() { Register<T>(); return this; }

        public IClientNetworkChannel SetMessageHandler<T>(Action<T> handler)
        {
            handlers[typeof(T)] = (Action<object>)(message => handler((T)message));
            return this;
        }

        public void SendPacket<T>(T message)
        {
            var packet = Pack(message);
            // The server's handler runs inside the server's Deliver, on the caller's thread,
            // rather than arriving over a connection as in the game.
            client.Server.Send(() => client.Server.Receive((ServerPlayer)client.Player, packet));
        }

        internal void Receive(Packet packet)
        {
            var (message, handler) = Unpack<Action<object>>(packet);
            handler(message);
        }
    }
}
