/*
 * Runs only on the client and links the server to the two guild views. It opens one network
 * channel and sends player actions as request packets through the Send helpers. It handles three
 * kinds of incoming packet: a full state snapshot, a result message and an invite notification.
 * The snapshot is stored in MyGuild and MyInvites, which GuildGui and GuildHud read whenever they
 * rebuild, and after each snapshot both views are told to refresh. A hotkey toggles the main
 * dialog.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace ShadowGuilds
{
    public class GuildClientSystem : ModSystem
    {
        // ---- fields ----
        private ICoreClientAPI _capi;
        /// <summary>
        /// Set in StartClientSide and used by every Send helper, so none of them may be called
        /// before the client side has started.
        /// </summary>
        private IClientNetworkChannel _channel;
        private GuildHud _hud;
        private GuildGui _gui;
        /// <summary>
        /// Last guild snapshot from the server. Null means the player is in no guild, and every GUI
        /// tab checks for that to decide what to show.
        /// </summary>
        public GuildDto MyGuild { get; private set; }
        /// <summary>
        /// Starts as an empty list rather than null, so the views can read Count before the first
        /// snapshot arrives.
        /// </summary>
        public List<GuildInvite> MyInvites { get; private set; } = new List<GuildInvite>();

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            _capi = api;

            // Vintage Story identifies message types by their registration order on a channel, so
            // this list and its order must match the server's registration under the same channel
            // name. Only the last three packet types are handled here; the others are only sent.
            _channel = api.Network
                .RegisterChannel("guildsreborn")
                .RegisterMessageType<PacketCreateGuild>()
                .RegisterMessageType<PacketSendInvite>()
                .RegisterMessageType<PacketAcceptInvite>()
                .RegisterMessageType<PacketDeclineInvite>()
                .RegisterMessageType<PacketLeaveGuild>()
                .RegisterMessageType<PacketKickMember>()
                .RegisterMessageType<PacketPromoteMember>()
                .RegisterMessageType<PacketDisbandGuild>()
                .RegisterMessageType<PacketClaimChunk>()
                .RegisterMessageType<PacketUnclaimChunk>()
                .RegisterMessageType<PacketGuildChat>()
                .RegisterMessageType<PacketGuildState>()
                .RegisterMessageType<PacketGuildMessage>()
                .RegisterMessageType<PacketInviteNotification>()
                .SetMessageHandler<PacketGuildState>(OnGuildState)
                .SetMessageHandler<PacketGuildMessage>(OnGuildMessage)
                .SetMessageHandler<PacketInviteNotification>(OnInviteNotification);

            // Both views keep a reference to this system so they can read state and send requests.
            // The HUD opens itself in its constructor.
            _hud = new GuildHud(api, this);
            _gui = new GuildGui(api, this);

            api.Gui.RegisterDialog(_hud);
            api.Gui.RegisterDialog(_gui);

            // Register hotkey — defaults to backslash, players can rebind in game settings
            api.Input.RegisterHotKey("guildsreborn_open", "Open Guild Menu", GlKeys.BackSlash,
                HotkeyType.CharacterControls);
            api.Input.SetHotKeyHandler("guildsreborn_open", _ => { ToggleGui(); return true; });

            api.Logger.Notification("[ShadowGuilds] Client system started.");
        }

        public void ToggleGui()
        {
            if (_gui.IsOpened()) _gui.TryClose();
            else _gui.TryOpen();
        }

        // ---- send helpers ----

        public void SendCreateGuild(string name, string tag)
            => _channel.SendPacket(new PacketCreateGuild { Name = name, Tag = tag });

        public void SendInvite(string targetUid, string targetName)
            => _channel.SendPacket(new PacketSendInvite { TargetUid = targetUid, TargetName = targetName });

        public void SendAcceptInvite(int guildId)
            => _channel.SendPacket(new PacketAcceptInvite { GuildId = guildId });

        public void SendDeclineInvite(int guildId)
            => _channel.SendPacket(new PacketDeclineInvite { GuildId = guildId });

        public void SendLeaveGuild()
            => _channel.SendPacket(new PacketLeaveGuild());

        public void SendKickMember(string uid, string name)
            => _channel.SendPacket(new PacketKickMember { TargetUid = uid, TargetName = name });

        public void SendPromoteMember(string uid, string name, int role)
            => _channel.SendPacket(new PacketPromoteMember { TargetUid = uid, TargetName = name, NewRole = role });

        public void SendDisbandGuild()
            => _channel.SendPacket(new PacketDisbandGuild());

        public void SendClaimChunk(int cx, int cz)
            => _channel.SendPacket(new PacketClaimChunk { ChunkX = cx, ChunkZ = cz });

        public void SendUnclaimChunk(int cx, int cz)
            => _channel.SendPacket(new PacketUnclaimChunk { ChunkX = cx, ChunkZ = cz });

        public void SendGuildChat(string message)
            => _channel.SendPacket(new PacketGuildChat { Message = message });

        // ---- receive helpers ----

        private void OnGuildState(PacketGuildState pkt)
        {
            // The snapshot replaces the local state entirely. No Send helper touches MyGuild or
            // MyInvites, so the result of any action appears only once the server sends this
            // packet.
            MyGuild = pkt.MyGuild;
            MyInvites = pkt.Invites ?? new List<GuildInvite>();
            // Each view rebuilds only if it is currently open.
            _gui.OnStateChanged();
            _hud.OnStateChanged();
        }

        private void OnGuildMessage(PacketGuildMessage pkt)
        {
            // Errors show in red and other results in green, both tagged [Guild] in local chat.
            if (pkt.IsError)
                _capi.ShowChatMessage($"<font color=\"#ff6666\">[Guild] {pkt.Message}</font>");
            else
                _capi.ShowChatMessage($"<font color=\"#aaffaa\">[Guild] {pkt.Message}</font>");
        }

        private void OnInviteNotification(PacketInviteNotification pkt)
        {
            _hud.ShowInvitePopup(pkt);
        }

        public override void Dispose()
        {
            // Null-conditional because the views exist only after StartClientSide has run.
            _gui?.Dispose();
            _hud?.Dispose();
            base.Dispose();
        }
    }
}
