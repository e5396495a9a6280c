/*
 * Declares the messages exchanged on the guild channel: requests from client to server, and state,
 * reply and invite notification packets back. All are protobuf contracts whose public properties
 * are numbered implicitly, so client and server need matching class definitions. Request packets
 * carry no sender identity, because each server handler takes it from the player the packet came
 * from.
 */
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Common;

namespace ShadowGuilds
{
    // ── Network packets ──────────────────────────────────────────────
    // These are serializable classes sent between client and server.

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PacketCreateGuild
    {
        /// <summary>
        /// Raw input. CreateGuild trims and validates it.
        /// </summary>
        public string Name { get; set; } = "";
        public string Tag { get; set; } = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PacketSendInvite
    {
        /// <summary>
        /// The server rejects an empty TargetUid. TargetName appears only in reply text.
        /// </summary>
        public string TargetUid { get; set; } = "";
        public string TargetName { get; set; } = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PacketAcceptInvite
    {
        /// <summary>
        /// Chooses which of the player's invites to act on.
        /// </summary>
        public int GuildId { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PacketDeclineInvite
    {
        public int GuildId { get; set; }
    }

    /// <summary>
    /// Has no fields, because the acting player comes from the connection.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PacketLeaveGuild { }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PacketKickMember
    {
        /// <summary>
        /// TargetName is the fallback used when TargetUid is not on the kicker's roster.
        /// </summary>
        public string TargetUid { get; set; } = "";
        public string TargetName { get; set; } = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PacketPromoteMember
    {
        public string TargetUid { get; set; } = "";
        public string TargetName { get; set; } = "";
        public int NewRole { get; set; } // 0=Member, 1=Officer
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PacketDisbandGuild { }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PacketClaimChunk
    {
        /// <summary>
        /// Compared exactly against the coordinates of stored claims.
        /// </summary>
        public int ChunkX { get; set; }
        public int ChunkZ { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PacketUnclaimChunk
    {
        public int ChunkX { get; set; }
        public int ChunkZ { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PacketGuildChat
    {
        /// <summary>
        /// The server refuses text longer than 256 characters and drops blank text.
        /// </summary>
        public string Message { get; set; } = "";
    }

    // ── State push (server → client) ─────────────────────────────

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PacketGuildState
    {
        /// <summary>
        /// Null when the player has no guild.
        /// </summary>
        public GuildDto MyGuild { get; set; }
        /// <summary>
        /// Reuses the stored GuildInvite type, filled only with unexpired invites.
        /// </summary>
        public List<GuildInvite> Invites { get; set; } = new List<GuildInvite>();
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PacketGuildMessage
    {
        public string Message { get; set; } = "";
        /// <summary>
        /// True for failed commands and for the notice sent to a kicked player.
        /// </summary>
        public bool IsError { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PacketInviteNotification
    {
        public string InviterName { get; set; } = "";
        public string GuildName { get; set; } = "";
        /// <summary>
        /// -1 when the server could not resolve the inviter's guild.
        /// </summary>
        public int GuildId { get; set; }
    }

    // ── DTOs ──────────────────────────────────────────────────────

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GuildMemberDto
    {
        public string Uid { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Integer value of GuildRoleLevel: 0 Member, 1 Officer, 2 Founder.
        /// </summary>
        public int Role { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GuildClaimDto
    {
        public int ChunkX { get; set; }
        public int ChunkZ { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GuildDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Tag { get; set; } = "";
        /// <summary>
        /// The receiving player's own role, so the same guild produces a different DTO for each
        /// viewer.
        /// </summary>
        public int MyRole { get; set; }
        public List<GuildMemberDto> Members { get; set; } = new List<GuildMemberDto>();
        public List<GuildClaimDto> Claims { get; set; } = new List<GuildClaimDto>();
    }
}
