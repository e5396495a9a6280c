/*
 * Owns the in-memory guild database and every rule that changes it: guild creation, invites,
 * membership, roles, disbanding and chunk claims. Init must run first, because it sets the file
 * path and loads the data that every other method reads through _db. Each command method checks
 * its preconditions in order and returns a success flag with a player-facing message. On success
 * it calls Save, so the JSON file is rewritten after every successful change. Players are linked
 * to guilds through PlayerToGuild. Most methods resolve the acting player's guild with
 * GetGuildByPlayer, then ask Guild for the role permission.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ShadowGuilds
{
    // ── GuildManager ────────────────────────────────────────────────
    // Central manager for all guild operations.

    public class GuildManager
    {
        /// <summary>
        /// Used only for logging. The null-conditional calls let Load and Save run even when no API
        /// was passed in.
        /// </summary>
        private ICoreServerAPI _sapi;
        private GuildDatabase _db;
        /// <summary>
        /// Set by Init. Both Load and Save depend on it.
        /// </summary>
        private string _dbPath;

        public GuildManager(ICoreServerAPI api)
        {
            _sapi = api;
        }

        public void Init(string basePath)
        {
            // For example, a basePath of /data gives /data/ModData/ShadowGuilds/guilds.json. The
            // folder is created first so the later write does not fail on a missing directory.
            _dbPath = Path.Combine(basePath, "ModData", "ShadowGuilds", "guilds.json");
            var dir = Path.GetDirectoryName(_dbPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Load runs last so that _db is set before any query or command uses it.
            Load();
        }

        public void Load()
        {
            // A missing file means a fresh start with an empty database.
            if (File.Exists(_dbPath))
            {
                try
                {
                    var json = File.ReadAllText(_dbPath);
                    // The ?? covers JSON that deserializes to null, such as the literal null, so
                    // _db is not left null after a successful read.
                    _db = JsonConvert.DeserializeObject<GuildDatabase>(json) ?? new GuildDatabase();
                }
                catch (Exception ex)
                {
                    _sapi?.Logger.Error($"[ShadowGuilds] Load failed: {ex.Message}");
                    // The unreadable file is moved aside, so the next save does not overwrite it.
                    File.Move(_dbPath, _dbPath + ".bak", true);
                    // The server then continues with empty guild state instead of stopping on a
                    // bad file.
                    _db = new GuildDatabase();
                }
            }
            else
            {
                _db = new GuildDatabase();
            }

            // The member count comes from PlayerToGuild, which has one entry per player in any
            // guild.
            _sapi?.Logger.Notification($"[ShadowGuilds] Loaded {_db.Guilds.Count} guilds, {_db.PlayerToGuild.Count} members.");
        }

        public void Save()
        {
            try
            {
                // The whole database is serialized on every call, and Indented keeps the file
                // readable. The integer keys of Guilds are written as JSON property names and read
                // back as ints.
                var json = JsonConvert.SerializeObject(_db, Formatting.Indented);
                // This replaces the previous file contents. A failure here is only logged, so
                // memory can be ahead of the file until the next save succeeds.
                File.WriteAllText(_dbPath, json);
            }
            catch (Exception ex)
            {
                _sapi?.Logger.Error($"[ShadowGuilds] Save failed: {ex.Message}");
            }
        }

        // ---- Queries ----

        public Guild GetGuildByPlayer(string playerUid)
        {
            // This takes two lookups. A player mapped to a guild id that is missing from Guilds
            // also gets null.
            if (_db.PlayerToGuild.TryGetValue(playerUid, out var gid))
            {
                if (_db.Guilds.TryGetValue(gid, out var guild))
                    return guild;
            }
            return null;
        }

        public List<GuildInvite> GetInvitesForPlayer(string playerUid)
        {
            if (_db.PlayerInvites.TryGetValue(playerUid, out var invites))
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Expired invites are filtered out of the result but stay in storage. SendInvite
                // prunes them the next time that player is invited.
                return invites.Where(i => i.ExpiresAt > now).ToList();
            }
            return new List<GuildInvite>();
        }

        public List<string> GetMemberUids(int guildId)
        {
            if (_db.Guilds.TryGetValue(guildId, out var guild))
                return guild.Members.Keys.ToList();
            return new List<string>();
        }

        public List<GuildClaim> GetClaimsForGuild(int guildId)
        {
            // Scans every claim in the database on each call.
            return _db.Claims.Where(c => c.GuildId == guildId).ToList();
        }

        // ---- Create ----

        public (bool success, string message, Guild guild) CreateGuild(string playerUid, string playerName, string rawName, string rawTag)
        {
            // Checked first, so a player already in a guild gets this message even if the name or
            // tag is also invalid.
            if (GetGuildByPlayer(playerUid) != null)
                return (false, "You are already in a guild.", null);

            // Null input becomes an empty string and fails the length check. Trimming happens
            // before the check, so "  ab  " counts as 2 characters.
            var name = (rawName ?? "").Trim();
            var tag = (rawTag ?? "").Trim();

            if (name.Length < 2 || name.Length > 30)
                return (false, "Guild name must be 2–30 characters.", null);
            if (tag.Length < 2 || tag.Length > 5)
                return (false, "Tag must be 2–5 characters.", null);
            // Allows only ASCII letters, digits, spaces and apostrophes. "Iron Wolves" and
            // "Smiths' Hall" pass, but accented letters fail.
            if (!System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z0-9' ]+$"))
                return (false, "Guild name must be letters, numbers, spaces or apostrophes only.", null);
            if (!System.Text.RegularExpressions.Regex.IsMatch(tag, @"^[A-Za-z0-9]+$"))
                return (false, "Tag must be letters and numbers only.", null);
            // Names and tags must be unique across all guilds, ignoring case, so ABC and abc
            // collide.
            if (_db.Guilds.Values.Any(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return (false, "A guild with that name already exists.", null);
            if (_db.Guilds.Values.Any(g => g.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)))
                return (false, "Tag already in use.", null);

            // The prefix increment stores the new id back in the database, so it persists with
            // Save. NextGuildId only grows, so ids of disbanded guilds are not handed out again.
            var guild = new Guild
            {
                Id = ++_db.NextGuildId,
                Name = name,
                Tag = tag,
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Members = new Dictionary<string, GuildMember>(),
            };
            // The creator becomes the only member, with the Founder role, and reuses the guild's
            // creation time as the join time.
            guild.Members[playerUid] = new GuildMember
            {
                PlayerUid = playerUid,
                PlayerName = playerName,
                Role = GuildRoleLevel.Founder,
                JoinedAt = guild.CreatedAt,
            };

            // The guild table and the player mapping are written together, because
            // GetGuildByPlayer needs both.
            _db.Guilds[guild.Id] = guild;
            _db.PlayerToGuild[playerUid] = guild.Id;
            Save();
            return (true, $"Guild '{name}' [{tag}] created!", guild);
        }

        // ---- Invites ----

        public (bool success, string message) SendInvite(string inviterUid, string inviterName, string targetUid, string targetName)
        {
            var guild = GetGuildByPlayer(inviterUid);
            if (guild == null) return (false, "You are not in a guild.");
            // CanInvite requires Officer or Founder.
            if (!guild.CanInvite(inviterUid)) return (false, "You don't have permission to invite.");
            // The target must not belong to any guild.
            if (GetGuildByPlayer(targetUid) != null) return (false, $"{targetName} is already in a guild.");

            // Cleanup expired invites for this player
            if (_db.PlayerInvites.TryGetValue(targetUid, out var invites))
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Expired invites are pruned before the duplicate check, so an expired invite from
                // the same guild does not block a new one.
                invites.RemoveAll(i => i.ExpiresAt < now);
                if (invites.Any(i => i.GuildId == guild.Id))
                    return (false, $"{targetName} already has a pending invite to this guild.");
            }
            else
            {
                // A player's first invite creates the list that the Add below appends to.
                _db.PlayerInvites[targetUid] = new List<GuildInvite>();
            }

            // A player can hold invites from several guilds, but only one unexpired invite per
            // guild. This one expires 300 seconds after creation, and GuildName is stored so
            // notifications can show it without a guild lookup.
            _db.PlayerInvites[targetUid].Add(new GuildInvite
            {
                GuildId = guild.Id,
                InviterUid = inviterUid,
                InviterName = inviterName,
                GuildName = guild.Name,
                ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300,
            });
            Save();
            return (true, $"Invited {targetName} to {guild.Name}.");
        }

        public (bool success, string message, Guild guild) AcceptInvite(string playerUid, string playerName, int guildId)
        {
            if (GetGuildByPlayer(playerUid) != null) return (false, "You are already in a guild.", null);
            if (!_db.PlayerInvites.TryGetValue(playerUid, out var invites))
                return (false, "No pending invites.", null);

            // Uses the first invite for that guild. SendInvite allows at most one unexpired invite
            // per guild.
            var invite = invites.FirstOrDefault(i => i.GuildId == guildId);
            if (invite == null) return (false, "No invite found for that guild.", null);

            // Reached when the guild was disbanded after the invite was sent. The invite stays in
            // the player's list.
            if (!_db.Guilds.TryGetValue(guildId, out var guild))
                return (false, "Guild no longer exists.", null);

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // An expired invite is removed and saved, so the next attempt reports that no invite
            // exists.
            if (invite.ExpiresAt < now)
            {
                invites.Remove(invite);
                Save();
                return (false, "That invite has expired.", null);
            }

            // The player joins as Member. The roster entry and the PlayerToGuild mapping are both
            // written before Save, so later queries see the new member.
            guild.Members[playerUid] = new GuildMember
            {
                PlayerUid = playerUid,
                PlayerName = playerName,
                Role = GuildRoleLevel.Member,
                JoinedAt = now,
            };
            _db.PlayerToGuild[playerUid] = guildId;
            // Only this invite is removed. Invites from other guilds stay in the player's list.
            invites.Remove(invite);
            Save();
            return (true, $"Joined {guild.Name}!", guild);
        }

        public (bool success, string message) DeclineInvite(string playerUid, int guildId)
        {
            if (!_db.PlayerInvites.TryGetValue(playerUid, out var invites))
                return (false, "No pending invites.");
            var invite = invites.FirstOrDefault(i => i.GuildId == guildId);
            if (invite == null) return (false, "No invite found for that guild.");
            // Declining removes the invite whether or not it has expired.
            invites.Remove(invite);
            Save();
            return (true, "Invite declined.");
        }

        // ---- Leave / Kick / Disband ----

        public (bool success, string message) LeaveGuild(string playerUid)
        {
            var guild = GetGuildByPlayer(playerUid);
            if (guild == null) return (false, "You are not in a guild.");
            // A Founder must first hand over the role through PromoteMember, or use DisbandGuild,
            // so a guild is not left without its founder.
            if (guild.GetRole(playerUid) == GuildRoleLevel.Founder)
                return (false, "Founders cannot leave. Transfer leadership or disband the guild.");

            // Both the roster and the player mapping must be cleared, or GetGuildByPlayer would
            // still find the guild.
            guild.Members.Remove(playerUid);
            _db.PlayerToGuild.Remove(playerUid);
            Save();
            return (true, $"You left {guild.Name}.");
        }

        public (bool success, string message) KickMember(string playerUid, string targetUid, string targetName)
        {
            var guild = GetGuildByPlayer(playerUid);
            if (guild == null) return (false, "You are not in a guild.");
            // CanKick passes for Officer or Founder, so an Officer may kick another Officer. Only
            // the founder is protected further down.
            if (!guild.CanKick(playerUid)) return (false, "You don't have permission to kick.");

            // Cannot kick self
            if (targetUid == playerUid) return (false, "You cannot kick yourself. Use /guild leave instead.");

            // If target not in this guild, try to find them by name within this guild
            var actualUid = targetUid;
            // If targetUid is not on this guild's roster, the member is matched by display name,
            // ignoring case, and the first match wins. This means a name typed in lower case still
            // finds the member.
            if (!guild.Members.ContainsKey(targetUid))
            {
                actualUid = guild.Members.Values.FirstOrDefault(m =>
                    m.PlayerName.Equals(targetName, StringComparison.OrdinalIgnoreCase))?.PlayerUid;
                if (string.IsNullOrEmpty(actualUid))
                    return (false, $"{targetName} is not a member of {guild.Name}.");
            }

            // Checked after the name is resolved, so the founder cannot be kicked by name either.
            if (guild.GetRole(actualUid) == GuildRoleLevel.Founder)
                return (false, "You cannot kick the guild founder.");

            // The name is read before removal, because the entry is gone afterwards.
            var actualName = guild.Members[actualUid].PlayerName;
            guild.Members.Remove(actualUid);
            _db.PlayerToGuild.Remove(actualUid);
            Save();
            return (true, $"{actualName} was kicked from {guild.Name}.");
        }

        public (bool success, string message) PromoteMember(string playerUid, string targetUid, string targetName, GuildRoleLevel newRole)
        {
            var guild = GetGuildByPlayer(playerUid);
            if (guild == null) return (false, "You are not in a guild.");
            // CanPromote passes only for a Founder, so from here on the acting player holds that
            // role.
            if (!guild.CanPromote(playerUid)) return (false, "Only the guild founder can promote members.");
            if (!guild.Members.ContainsKey(targetUid)) return (false, $"{targetName} is not a member of {guild.Name}.");
            if (targetUid == playerUid) return (false, "You cannot promote yourself.");
            if (guild.GetRole(targetUid) == GuildRoleLevel.Founder)
                return (false, "The founder cannot be promoted.");

            var member = guild.Members[targetUid];
            var oldRole = member.Role;
            // Any role can be assigned here, including Member, so this method handles demotion as
            // well as promotion.
            member.Role = newRole;

            // On a transfer, the acting founder drops to Officer and the target becomes Founder,
            // so the guild still has exactly one founder.
            if (newRole == GuildRoleLevel.Founder)
            {
                // Transfer founder ownership
                guild.Members[playerUid].Role = GuildRoleLevel.Officer;
                member.Role = GuildRoleLevel.Founder;
                Save();
                return (true, $"Leadership of {guild.Name} transferred to {targetName}.");
            }

            Save();
            // Any role other than Officer that reaches this point is reported as "demoted to
            // Member", even if the target already held that role.
            var promotionText = newRole == GuildRoleLevel.Officer ? "promoted to Officer" : "demoted to Member";
            return (true, $"{targetName} has been {promotionText}.");
        }

        public (bool success, string message) DisbandGuild(string playerUid)
        {
            var guild = GetGuildByPlayer(playerUid);
            if (guild == null) return (false, "You are not in a guild.");
            if (!guild.CanDisband(playerUid)) return (false, "Only the guild founder can disband.");

            // Removes claims first, then every member mapping, then the guild itself. Pending
            // invites that name this guild stay in PlayerInvites, and AcceptInvite answers them
            // with "Guild no longer exists."
            _db.Claims.RemoveAll(c => c.GuildId == guild.Id);
            foreach (var uid in guild.Members.Keys.ToList())
                _db.PlayerToGuild.Remove(uid);
            _db.Guilds.Remove(guild.Id);
            Save();
            return (true, $"{guild.Name} has been disbanded.");
        }

        // ---- Claims ----

        public (bool success, string message) ClaimChunk(string playerUid, int chunkX, int chunkZ)
        {
            var guild = GetGuildByPlayer(playerUid);
            if (guild == null) return (false, "You must be in a guild to claim chunks.");
            if (!guild.CanClaim(playerUid)) return (false, "You don't have permission to claim.");

            // A chunk can belong to only one guild. The check compares exact chunk coordinates
            // across all guilds.
            if (_db.Claims.Any(c => c.ChunkX == chunkX && c.ChunkZ == chunkZ))
                return (false, $"Chunk {chunkX},{chunkZ} is already claimed.");

            _db.Claims.Add(new GuildClaim
            {
                ChunkX = chunkX,
                ChunkZ = chunkZ,
                GuildId = guild.Id,
                ClaimedByUid = playerUid,
                ClaimedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            });
            Save();
            return (true, $"Chunk {chunkX},{chunkZ} claimed for {guild.Name}.");
        }

        public (bool success, string message) UnclaimChunk(string playerUid, int chunkX, int chunkZ)
        {
            var guild = GetGuildByPlayer(playerUid);
            if (guild == null) return (false, "You must be in a guild.");
            // Unclaiming uses the same Officer-or-Founder rule as claiming.
            if (!guild.CanClaim(playerUid)) return (false, "You don't have permission to unclaim.");

            var claim = _db.Claims.FirstOrDefault(c => c.ChunkX == chunkX && c.ChunkZ == chunkZ);
            if (claim == null) return (false, $"Chunk {chunkX},{chunkZ} is not claimed.");
            // A chunk held by another guild is refused with its own message, separate from the
            // unclaimed case.
            if (claim.GuildId != guild.Id) return (false, "That chunk is not claimed by your guild.");

            _db.Claims.Remove(claim);
            Save();
            return (true, $"Chunk {chunkX},{chunkZ} unclaimed.");
        }
    }
}
