/*
 * Holds all guild state in one object. GuildManager reads it from a single JSON file and writes it
 * back, and every lookup and command works on these shared collections.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ShadowGuilds
{
    // ── GuildDatabase ────────────────────────────────────────────────
    // Serializable container for all guild state.

    public class GuildDatabase
    {
        public Dictionary<int, Guild> Guilds { get; set; } = new Dictionary<int, Guild>();
        public Dictionary<string, int> PlayerToGuild { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, List<GuildInvite>> PlayerInvites { get; set; } = new Dictionary<string, List<GuildInvite>>();
        public List<GuildClaim> Claims { get; set; } = new List<GuildClaim>();
        /// <summary>
        /// Last id handed out. CreateGuild increments this before using it, so starting from 0 the
        /// first guild gets id 1.
        /// </summary>
        public int NextGuildId { get; set; } = 0;
    }
}
