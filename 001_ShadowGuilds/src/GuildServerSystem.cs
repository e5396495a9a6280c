/*
 * Runs only on the server and links client packets to GuildManager. Each handler passes the
 * sender's uid and name to a manager method and replies with the result message. On success it
 * pushes fresh guild state to the affected players who are found online. Startup creates and loads
 * the manager, registers the network channel and its handlers, and hooks player joins. The
 * database is also saved every minute and on dispose. State pushes are rebuilt from the manager's
 * data each time, so clients receive a full snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ShadowGuilds
{
    // ── Server-side guild system ────────────────────────────────────
    // Handles all guild logic: create, invite, accept, decline,
    // leave, kick, disband, claims, chat. Replies with guild state.

    public class GuildServerSystem : ModSystem
    {
        private ICoreServerAPI _sapi;
        private GuildManager _manager;
        private IServerNetworkChannel _channel;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            _sapi = api;

            // The manager loads before the channel is registered, so handlers do not run against
            // an unloaded database.
            _manager = new GuildManager(api);
            _manager.Init(api.DataBasePath);

            // The client side must register these message types on the same channel name in the
            // same order, because that order identifies each type.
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
                .SetMessageHandler<PacketCreateGuild>(OnCreateGuild)
                .SetMessageHandler<PacketSendInvite>(OnSendInvite)
                .SetMessageHandler<PacketAcceptInvite>(OnAcceptInvite)
                .SetMessageHandler<PacketDeclineInvite>(OnDeclineInvite)
                .SetMessageHandler<PacketLeaveGuild>(OnLeaveGuild)
                .SetMessageHandler<PacketKickMember>(OnKickMember)
                .SetMessageHandler<PacketPromoteMember>(OnPromoteMember)
                .SetMessageHandler<PacketDisbandGuild>(OnDisbandGuild)
                .SetMessageHandler<PacketClaimChunk>(OnClaimChunk)
                .SetMessageHandler<PacketUnclaimChunk>(OnUnclaimChunk)
                .SetMessageHandler<PacketGuildChat>(OnGuildChat);

            // Players get their state and invites as soon as they start playing.
            api.Event.PlayerNowPlaying += OnPlayerJoin;
            // A save every 60000 ms (one minute), on top of the save after each successful
            // command.
            api.Event.RegisterGameTickListener(_ => _manager.Save(), 60000);

            api.Logger.Notification("[ShadowGuilds] Server system started.");
        }

        private void OnPlayerJoin(IServerPlayer player)
        {
            // The state packet already lists invites. The loop below also sends one separate
            // notification per unexpired invite.
            SendGuildState(player);

            // Push any pending invites the player has
            var invites = _manager.GetInvitesForPlayer(player.PlayerUID);
            foreach (var inv in invites)
            {
                _channel.SendPacket(new PacketInviteNotification
                {
                    InviterName = inv.InviterName,
                    GuildName = inv.GuildName,
                    GuildId = inv.GuildId,
                }, player);
            }
        }

        // ---- State push ----

        private void SendGuildState(IServerPlayer player)
        {
            // MyGuild is sent as null for a player with no guild.
            var guild = _manager.GetGuildByPlayer(player.PlayerUID);
            // Only unexpired invites are included.
            var invites = _manager.GetInvitesForPlayer(player.PlayerUID);

            GuildDto dto = null;
            if (guild != null)
            {
                dto = BuildGuildDto(guild, player.PlayerUID);
            }

            _channel.SendPacket(new PacketGuildState
            {
                MyGuild = dto,
                Invites = invites,
            }, player);
        }

        private GuildDto BuildGuildDto(Guild guild, string viewerUid)
        {
            var claims = _manager.GetClaimsForGuild(guild.Id);
            // MyRole depends on the viewer, so each member gets a different DTO for the same
            // guild. A viewer who is not on the roster gets 0.
            return new GuildDto
            {
                Id = guild.Id,
                Name = guild.Name,
                Tag = guild.Tag,
                MyRole = (int)guild.GetRole(viewerUid),
                Members = guild.Members.Values.Select(m => new GuildMemberDto
                {
                    Uid = m.PlayerUid,
                    Name = m.PlayerName,
                    Role = (int)m.Role,
                }).ToList(),
                Claims = claims.Select(c => new GuildClaimDto
                {
                    ChunkX = c.ChunkX,
                    ChunkZ = c.ChunkZ,
                }).ToList(),
            };
        }

        private void Reply(IServerPlayer player, string msg, bool error = false)
        {
            // IsError carries the failure flag; callers pass !success.
            _channel.SendPacket(new PacketGuildMessage { Message = msg, IsError = error }, player);
        }

        // ---- Message handlers ----

        private void OnCreateGuild(IServerPlayer player, PacketCreateGuild pkt)
        {
            // The returned guild is ignored, because SendGuildState reads the guild back from the
            // manager.
            var (success, msg, _) = _manager.CreateGuild(player.PlayerUID, player.PlayerName, pkt.Name, pkt.Tag);
            Reply(player, msg, !success);
            if (success) SendGuildState(player);
        }

        private void OnSendInvite(IServerPlayer player, PacketSendInvite pkt)
        {
            // An empty uid is rejected before reaching the manager, since it cannot identify a
            // player.
            if (string.IsNullOrEmpty(pkt.TargetUid))
            {
                Reply(player, "Invalid invite target.", true);
                return;
            }
            var (success, msg) = _manager.SendInvite(player.PlayerUID, player.PlayerName, pkt.TargetUid, pkt.TargetName);
            Reply(player, msg, !success);
            if (success)
            {
                // Notify the target if they're online
                var targetPlayer = _sapi.World.PlayerByUid(pkt.TargetUid) as IServerPlayer;
                // A null lookup or failed cast skips the notification. The invite is still stored
                // and is sent when the target next starts playing.
                if (targetPlayer != null)
                {
                    var g = _manager.GetGuildByPlayer(player.PlayerUID);
                    // "a guild" and -1 are fallbacks used if the inviter's guild lookup returns
                    // null.
                    _channel.SendPacket(new PacketInviteNotification
                    {
                        InviterName = player.PlayerName,
                        GuildName = g?.Name ?? "a guild",
                        GuildId = g?.Id ?? -1,
                    }, targetPlayer);
                    // This state push also refreshes the target's invite list.
                    SendGuildState(targetPlayer);
                }
            }
        }

        private void OnAcceptInvite(IServerPlayer player, PacketAcceptInvite pkt)
        {
            var (success, msg, guild) = _manager.AcceptInvite(player.PlayerUID, player.PlayerName, pkt.GuildId);
            Reply(player, msg, !success);
            if (success)
            {
                SendGuildState(player);
                // Notify other members
                if (guild != null)
                {
                    // The joiner is left out of the text broadcast because the Reply above already
                    // told them. The refresh that follows reaches all members, including the
                    // joiner.
                    BroadcastToGuild(guild.Id, $"{player.PlayerName} joined {guild.Name}!", player.PlayerUID);
                    BroadcastToGuildRefresh(guild.Id);
                }
            }
        }

        private void OnDeclineInvite(IServerPlayer player, PacketDeclineInvite pkt)
        {
            // The result is not used. The player receives updated state whether or not an invite
            // was removed.
            _manager.DeclineInvite(player.PlayerUID, pkt.GuildId);
            SendGuildState(player);
        }

        private void OnLeaveGuild(IServerPlayer player, PacketLeaveGuild pkt)
        {
            // Looked up before LeaveGuild, because afterwards the player's mapping is gone and
            // this lookup would return null.
            var guild = _manager.GetGuildByPlayer(player.PlayerUID);
            var (success, msg) = _manager.LeaveGuild(player.PlayerUID);
            Reply(player, msg, !success);
            if (success)
            {
                SendGuildState(player);
                if (guild != null)
                {
                    // The leaver is no longer on the roster, so only the remaining members get the
                    // message and the refresh.
                    BroadcastToGuild(guild.Id, $"{player.PlayerName} left the guild.");
                    BroadcastToGuildRefresh(guild.Id);
                }
            }
        }

        private void OnKickMember(IServerPlayer player, PacketKickMember pkt)
        {
            var (success, msg) = _manager.KickMember(player.PlayerUID, pkt.TargetUid, pkt.TargetName);
            Reply(player, msg, !success);
            if (success)
            {
                // The kicker is still in the guild, so this lookup works after the kick.
                var guild = _manager.GetGuildByPlayer(player.PlayerUID);
                if (guild != null)
                {
                    BroadcastToGuild(guild.Id, msg);
                    BroadcastToGuildRefresh(guild.Id);
                }

                var kicked = _sapi.World.PlayerByUid(pkt.TargetUid) as IServerPlayer;
                // The kicked player is off the roster and misses the broadcast, so they get a
                // direct error-flagged message and a state push without a guild.
                if (kicked != null)
                {
                    Reply(kicked, $"You were kicked from the guild by {player.PlayerName}.", true);
                    SendGuildState(kicked);
                }
            }
        }

        private void OnPromoteMember(IServerPlayer player, PacketPromoteMember pkt)
        {
            // Clamps the requested role to the range Member to Officer. For example, -3 becomes
            // Member and 2 becomes Officer, so this handler only ever requests those two roles.
            var newLevel = (GuildRoleLevel)Math.Min(Math.Max(pkt.NewRole, (int)GuildRoleLevel.Member), (int)GuildRoleLevel.Officer);
            var (success, msg) = _manager.PromoteMember(player.PlayerUID, pkt.TargetUid, pkt.TargetName, newLevel);
            Reply(player, msg, !success);
            if (success)
            {
                var guild = _manager.GetGuildByPlayer(player.PlayerUID);
                // The refresh lets every online member see the changed role.
                if (guild != null) BroadcastToGuildRefresh(guild.Id);
            }
        }

        private void OnDisbandGuild(IServerPlayer player, PacketDisbandGuild pkt)
        {
            // Members are captured before disbanding, because the guild and its mappings are
            // removed afterwards.
            var guild = _manager.GetGuildByPlayer(player.PlayerUID);
            var memberUids = guild?.Members.Keys.ToList() ?? new List<string>();
            var (success, msg) = _manager.DisbandGuild(player.PlayerUID);
            Reply(player, msg, !success);
            if (success)
            {
                foreach (var uid in memberUids)
                {
                    var p = _sapi.World.PlayerByUid(uid) as IServerPlayer;
                    if (p != null)
                    {
                        // Every online former member, including the founder, gets the message and
                        // an empty state.
                        Reply(p, msg);
                        SendGuildState(p);
                    }
                }
            }
        }

        private void OnClaimChunk(IServerPlayer player, PacketClaimChunk pkt)
        {
            var (success, msg) = _manager.ClaimChunk(player.PlayerUID, pkt.ChunkX, pkt.ChunkZ);
            Reply(player, msg, !success);
            if (success)
            {
                var guild = _manager.GetGuildByPlayer(player.PlayerUID);
                // The refresh lets every online member see the new claim.
                if (guild != null) BroadcastToGuildRefresh(guild.Id);
            }
        }

        private void OnUnclaimChunk(IServerPlayer player, PacketUnclaimChunk pkt)
        {
            var (success, msg) = _manager.UnclaimChunk(player.PlayerUID, pkt.ChunkX, pkt.ChunkZ);
            Reply(player, msg, !success);
            if (success)
            {
                var guild = _manager.GetGuildByPlayer(player.PlayerUID);
                // The refresh lets every online member see the claim removed.
                if (guild != null) BroadcastToGuildRefresh(guild.Id);
            }
        }

        private void OnGuildChat(IServerPlayer player, PacketGuildChat pkt)
        {
            var guild = _manager.GetGuildByPlayer(player.PlayerUID);
            if (guild == null)
            {
                Reply(player, "You are not in a guild.", true);
                return;
            }
            // Blank messages are dropped without a reply.
            if (string.IsNullOrWhiteSpace(pkt.Message)) return;
            // Length is checked before trimming, so surrounding spaces count toward the 256 limit.
            if (pkt.Message.Length > 256)
            {
                Reply(player, "Message too long (max 256 chars).", true);
                return;
            }
            // For example, a guild tagged ABC yields "[ABC] name: text".
            var formatted = $"[{guild.Tag}] {player.PlayerName}: {pkt.Message.Trim()}";
            // No uid is excluded, so the sender also receives their own message.
            BroadcastToGuild(guild.Id, formatted);
        }

        private void BroadcastToGuild(int guildId, string message, string excludeUid = null)
        {
            // GetMemberUids returns an empty list for an unknown guild id, so nothing is sent.
            var uids = _manager.GetMemberUids(guildId);
            foreach (var uid in uids)
            {
                if (uid == excludeUid) continue;
                var p = _sapi.World.PlayerByUid(uid) as IServerPlayer;
                if (p != null) Reply(p, message);
            }
        }

        private void BroadcastToGuildRefresh(int guildId)
        {
            // Each online member gets a snapshot built for them, including their own role.
            var uids = _manager.GetMemberUids(guildId);
            foreach (var uid in uids)
            {
                var p = _sapi.World.PlayerByUid(uid) as IServerPlayer;
                if (p != null) SendGuildState(p);
            }
        }

        // ---- Shutdown ----

        public override void Dispose()
        {
            // The null check covers a Dispose that happens before StartServerSide created the
            // manager.
            _manager?.Save();
            base.Dispose();
        }
    }
}
