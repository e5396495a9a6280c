/*
 * Defines the stored guild records and the role checks that GuildManager runs before each change.
 * Role values are ordered so that a higher number grants more rights, and the permission methods
 * compare against that order.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ShadowGuilds
{
    // ── Enums ───────────────────────────────────────────────────

    public enum GuildRoleLevel
    {
        /// <summary>
        /// The numeric order matters. The Can* checks compare with &gt;= Officer, and these values
        /// travel to clients as ints in the DTOs.
        /// </summary>
        Member = 0,
        Officer = 1,
        Founder = 2,
    }

    // ── Guild member ────────────────────────────────────────────

    public class GuildMember
    {
        public string PlayerUid { get; set; } = "";
        public string PlayerName { get; set; } = "";
        public GuildRoleLevel Role { get; set; } = GuildRoleLevel.Member;
        /// <summary>
        /// The initializer gives a timestamp when an object is created without one. GuildManager
        /// sets JoinedAt itself when adding members.
        /// </summary>
        public long JoinedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    // ── Invite ──────────────────────────────────────────────────

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GuildInvite
    {
        /// <summary>
        /// Besides being stored as JSON, invites are sent to clients inside PacketGuildState, which
        /// is why this class also carries the protobuf contract.
        /// </summary>
        public int GuildId { get; set; }
        public string InviterUid { get; set; } = "";
        public string InviterName { get; set; } = "";
        public string GuildName { get; set; } = "";
        public long ExpiresAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300; // 5 min default
    }

    // ── Claim ─────────────────────────────────────────────────────

    public class GuildClaim
    {
        public int ChunkX { get; set; }
        public int ChunkZ { get; set; }
        public int GuildId { get; set; }
        public string ClaimedByUid { get; set; } = "";
        public long ClaimedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    // ── Guild ───────────────────────────────────────────────────

    public class Guild
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Tag { get; set; } = "";
        public long CreatedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        public Dictionary<string, GuildMember> Members { get; set; } = new Dictionary<string, GuildMember>();

        public bool HasMember(string uid) => Members.ContainsKey(uid);

        /// <summary>
        /// A uid not in Members reports Member. As a result, non-members fail every Can* check,
        /// just as plain members do.
        /// </summary>
        public GuildRoleLevel GetRole(string uid)
        {
            if (Members.TryGetValue(uid, out var m)) return m.Role;
            return GuildRoleLevel.Member;
        }

        /// <summary>
        /// Officer and Founder may invite, kick and claim. Only Founder may disband or promote.
        /// </summary>
        public bool CanInvite(string uid) => GetRole(uid) >= GuildRoleLevel.Officer;
        public bool CanKick(string uid) => GetRole(uid) >= GuildRoleLevel.Officer;
        public bool CanClaim(string uid) => GetRole(uid) >= GuildRoleLevel.Officer;
        public bool CanDisband(string uid) => GetRole(uid) == GuildRoleLevel.Founder;
        public bool CanPromote(string uid) => GetRole(uid) == GuildRoleLevel.Founder;
    }
}
