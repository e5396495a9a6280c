/*
 * Keeps guilds, member roles, pending invites and chunk claims in one in-memory database object,
 * stored on disk as indented JSON. Every public method takes the same lock, so the members, the
 * player-to-guild index and the claim list are read and changed as one unit. Each change checks
 * the caller's guild and rank first, then edits the database, then rewrites the whole file through
 * Save before returning a success flag and a message for the player. Init has to run before
 * anything else, since it sets the file path and does the first load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Config;

namespace ShadowGuilds
{
    /// <summary>
    /// Almost every check and change here goes through the PlayerToGuild index rather than scanning
    /// guild members, so every call that adds or removes a member updates that index as well.
    /// </summary>
    public class GuildManager
    {
        private readonly ICoreServerAPI _sapi;
        /// <summary>
        /// One lock object guards all access to _db, including the file reads and writes; C# locks
        /// are re-entrant, so Save can be called while the lock is already held.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Starts empty, so the manager works with no guilds when no save file exists yet.
        /// </summary>
        private GuildDatabase _db = new GuildDatabase();
        /// <summary>
        /// Stays empty until Init runs, so Load and Save depend on Init having been called first.
        /// </summary>
        private string _dataPath = "";

        public GuildManager(ICoreServerAPI sapi)
        {
            _sapi = sapi;
        }

        /// <summary>
        /// The file is placed inside the directory that is passed in.
        /// </summary>
        public void Init(string dataPath)
        {
            _dataPath = Path.Combine(dataPath, "shadowguilds.json");
            Load();
        }

        public void Load()
        {
            lock (_lock)
            {
                // A missing file is not an error: the empty database from the field initializer
                // stays in use.
                if (!File.Exists(_dataPath)) return;
                try
                {
                    string json = File.ReadAllText(_dataPath);
                    var loaded = JsonConvert.DeserializeObject<GuildDatabase>(json);
                    // If the JSON deserializes to null, the current database is kept and its index
                    // is still rebuilt below.
                    if (loaded != null) _db = loaded;
                    // Rebuild reverse lookup
                    _db.PlayerToGuild.Clear();
                    // The reverse index is rebuilt from guild membership, so the Members
                    // dictionaries are the source of truth after a load; a player listed in two
                    // guilds ends up mapped to whichever guild is visited last.
                    foreach (var guild in _db.Guilds.Values)
                    {
                        foreach (string uid in guild.Members.Keys)
                            _db.PlayerToGuild[uid] = guild.Id;
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged; the manager then goes on with whatever
                    // database it held before the failed load.
                    _sapi.Logger.Error("[ShadowGuilds] Failed to load data: {0}", ex.Message);
                    // The unreadable file is moved aside, so the next save does not overwrite it.
                    File.Move(_dataPath, _dataPath + ".bak", true);
                }
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                try
                {
                    // The entire database is serialized on every call, so each change costs a full
                    // rewrite of the file.
                    string json = JsonConvert.SerializeObject(_db, Formatting.Indented);
                    File.WriteAllText(_dataPath, json);
                }
                catch (Exception ex)
                {
                    // A failed save is logged and swallowed, so callers still report success while
                    // the change exists only in memory.
                    _sapi.Logger.Error("[ShadowGuilds] Failed to save data: {0}", ex.Message);
                }
            }
        }

        // ─── Query ───────────────────────────────────────────────────────

        public Guild GetGuildByPlayer(string uid)
        {
            lock (_lock)
            {
                // Both lookups have to succeed; an index entry that points to a guild id that is
                // gone gives null.
                if (_db.PlayerToGuild.TryGetValue(uid, out int gid) && _db.Guilds.TryGetValue(gid, out var g))
                    return g;
                return null;
            }
        }

        public Guild GetGuildById(int id)
        {
            lock (_lock)
            {
                // Returns null for an unknown id, because TryGetValue leaves the out value at its
                // default.
                _db.Guilds.TryGetValue(id, out var g);
                return g;
            }
        }

        public List<GuildInvite> GetInvitesForPlayer(string uid)
        {
            lock (_lock)
            {
                // A player who has never been invited gets a new empty list, not null.
                if (!_db.PlayerInvites.TryGetValue(uid, out var invites)) return new List<GuildInvite>();
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Expired invites are pruned from the stored list itself, but nothing is saved
                // here, so the pruning reaches disk only with the next change.
                invites.RemoveAll(i => i.ExpiresAt < now);
                // A copy is returned, so callers can iterate it while other threads change the
                // invite list under the lock.
                return new List<GuildInvite>(invites);
            }
        }

        public bool IsChunkClaimed(int cx, int cz, out int guildId)
        {
            lock (_lock)
            {
                // A linear scan over every claim; the first match decides the owner, and -1 means
                // unclaimed.
                var claim = _db.Claims.FirstOrDefault(c => c.ChunkX == cx && c.ChunkZ == cz);
                if (claim != null) { guildId = claim.GuildId; return true; }
                guildId = -1;
                return false;
            }
        }

        // ─── Guild Management ────────────────────────────────────────────

        public (bool ok, string reason, Guild guild) CreateGuild(string founderUid, string founderName, string guildName, string tag)
        {
            lock (_lock)
            {
                // One guild per player: membership is checked before anything else, so that error
                // wins over a bad name or tag.
                if (_db.PlayerToGuild.ContainsKey(founderUid))
                    return (false, "You are already in a guild. Leave it first.", null);

                guildName = guildName.Trim();
                // Tags are compared and stored in upper case, so " ab " becomes "AB".
                tag = tag.Trim().ToUpper();

                // Lengths are measured after trimming, so a name of only spaces fails as empty.
                if (string.IsNullOrEmpty(guildName) || guildName.Length > 32)
                    return (false, "Guild name must be 1-32 characters.", null);
                if (string.IsNullOrEmpty(tag) || tag.Length > 5)
                    return (false, "Guild tag must be 1-5 characters.", null);
                // Names are unique regardless of case, but tags are not checked for duplicates.
                if (_db.Guilds.Values.Any(g => g.Name.Equals(guildName, StringComparison.OrdinalIgnoreCase)))
                    return (false, $"A guild named '{guildName}' already exists.", null);

                // Ids come from a counter stored in the database, so they keep rising across saves
                // and a disbanded guild's id is not handed out again.
                var guild = new Guild
                {
                    Id   = _db.NextGuildId++,
                    Name = guildName,
                    Tag  = tag
                };
                guild.Members[founderUid] = new GuildMember
                {
                    PlayerUid  = founderUid,
                    PlayerName = founderName,
                    Role       = GuildRoleLevel.Founder
                };

                _db.Guilds[guild.Id]          = guild;
                _db.PlayerToGuild[founderUid] = guild.Id;
                Save();
                return (true, $"Guild '{guildName}' [{tag}] created!", guild);
            }
        }

        public (bool ok, string message) SendInvite(string inviterUid, string inviterName, string targetUid, string targetName)
        {
            lock (_lock)
            {
                // The inviter's guild comes from the index, so a player can only invite into the
                // guild they belong to.
                if (!_db.PlayerToGuild.TryGetValue(inviterUid, out int gid))
                    return (false, "You are not in a guild.");
                if (!_db.Guilds.TryGetValue(gid, out var guild))
                    return (false, "Your guild no longer exists.");
                if (!guild.CanInvite(inviterUid))
                    return (false, "You don't have permission to invite players (Officer+ only).");
                if (inviterUid == targetUid)
                    return (false, "You cannot invite yourself.");
                if (_db.PlayerToGuild.ContainsKey(targetUid))
                    return (false, $"{targetName} is already in a guild.");

                // The invite list is created on demand and saved even when the checks below turn
                // the invite down.
                if (!_db.PlayerInvites.ContainsKey(targetUid))
                    _db.PlayerInvites[targetUid] = new List<GuildInvite>();

                var existing = _db.PlayerInvites[targetUid];
                // Only this guild's expired invites are cleared here; a still-valid one blocks a
                // duplicate, an expired one can be replaced.
                existing.RemoveAll(i => i.GuildId == gid && i.ExpiresAt < DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                if (existing.Any(i => i.GuildId == gid))
                    return (false, $"{targetName} already has a pending invite to your guild.");

                // Invites last 300 seconds from now, measured in Unix seconds.
                existing.Add(new GuildInvite
                {
                    InviterUid  = inviterUid,
                    InviterName = inviterName,
                    GuildId     = gid,
                    GuildName   = guild.Name,
                    ExpiresAt   = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300
                });
                Save();
                return (true, $"Invite sent to {targetName}.");
            }
        }

        public (bool ok, string message, Guild guild) AcceptInvite(string uid, string playerName, int guildId)
        {
            lock (_lock)
            {
                // Pending invites from other guilds stay in place when this one is accepted.
                if (_db.PlayerToGuild.ContainsKey(uid))
                    return (false, "You are already in a guild.", null);
                if (!_db.Guilds.TryGetValue(guildId, out var guild))
                    return (false, "That guild no longer exists.", null);

                if (!_db.PlayerInvites.TryGetValue(uid, out var invites))
                    return (false, "You have no invite from that guild.", null);

                // Takes the first invite from the guild; SendInvite allows only one pending invite
                // per guild and target.
                var invite = invites.FirstOrDefault(i => i.GuildId == guildId);
                if (invite == null)
                    return (false, "You have no invite from that guild.", null);

                // An expired invite is removed and saved when found, so trying again gives "no
                // invite" instead of "expired".
                if (invite.ExpiresAt < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                {
                    invites.Remove(invite);
                    Save();
                    return (false, "That invite has expired.", null);
                }

                // New members always join at Member rank, whatever rank the inviter holds.
                guild.Members[uid] = new GuildMember
                {
                    PlayerUid  = uid,
                    PlayerName = playerName,
                    Role       = GuildRoleLevel.Member
                };
                // The member entry and the index entry are written together so the two stay
                // consistent.
                _db.PlayerToGuild[uid] = guild.Id;
                invites.Remove(invite);
                Save();
                return (true, $"You joined '{guild.Name}'!", guild);
            }
        }

        public (bool ok, string message) DeclineInvite(string uid, int guildId)
        {
            lock (_lock)
            {
                // Declining always reports success, even when no matching invite existed.
                if (_db.PlayerInvites.TryGetValue(uid, out var invites))
                {
                    invites.RemoveAll(i => i.GuildId == guildId);
                    Save();
                }
                return (true, "Invite declined.");
            }
        }

        public (bool ok, string message) LeaveGuild(string uid)
        {
            lock (_lock)
            {
                if (!_db.PlayerToGuild.TryGetValue(uid, out int gid))
                    return (false, "You are not in a guild.");
                if (!_db.Guilds.TryGetValue(gid, out var guild))
                    return (false, "Guild not found.");

                var role = guild.GetRole(uid);
                // A Founder may leave only as the last member; anyone else stays blocked until
                // Founder is handed over.
                if (role == GuildRoleLevel.Founder && guild.Members.Count > 1)
                    return (false, "You are the Founder. Promote someone else to Founder first, or disband the guild.");

                guild.Members.Remove(uid);
                _db.PlayerToGuild.Remove(uid);

                // When the last member leaves, the guild and all its claims are removed before
                // saving.
                if (guild.Members.Count == 0) DisbandInternal(gid);

                Save();
                return (true, $"You left '{guild.Name}'.");
            }
        }

        public (bool ok, string message) KickMember(string kickerUid, string targetUid, string targetName)
        {
            lock (_lock)
            {
                if (!_db.PlayerToGuild.TryGetValue(kickerUid, out int gid))
                    return (false, "You are not in a guild.");
                if (!_db.Guilds.TryGetValue(gid, out var guild))
                    return (false, "Guild not found.");
                if (!guild.CanKick(kickerUid))
                    return (false, "You don't have permission to kick members.");
                if (!guild.Members.ContainsKey(targetUid))
                    return (false, $"{targetName} is not in your guild.");
                // Compares the two ranks by enum order, so equal ranks cannot kick each other and
                // nobody can kick themselves.
                if (guild.GetRole(targetUid) >= guild.GetRole(kickerUid))
                    return (false, "You can only kick members with lower rank than yours.");

                guild.Members.Remove(targetUid);
                _db.PlayerToGuild.Remove(targetUid);
                Save();
                return (true, $"{targetName} was kicked from '{guild.Name}'.");
            }
        }

        public (bool ok, string message) PromoteMember(string promoterUid, string targetUid, string targetName, GuildRoleLevel newRole)
        {
            lock (_lock)
            {
                if (!_db.PlayerToGuild.TryGetValue(promoterUid, out int gid))
                    return (false, "You are not in a guild.");
                if (!_db.Guilds.TryGetValue(gid, out var guild))
                    return (false, "Guild not found.");
                if (!guild.CanPromote(promoterUid))
                    return (false, "Only the Founder can change roles.");
                if (!guild.Members.TryGetValue(targetUid, out var target))
                    return (false, $"{targetName} is not in your guild.");
                // The Founder cannot step down to another rank, or the guild would have no Founder.
                if (targetUid == promoterUid && newRole != GuildRoleLevel.Founder)
                    return (false, "You cannot change your own role.");

                // Making someone Founder demotes the current Founder to Officer first, so one
                // Founder remains; a Founder naming themselves ends up Founder again.
                if (newRole == GuildRoleLevel.Founder)
                {
                    // Transfer founder — current founder becomes officer
                    guild.Members[promoterUid].Role = GuildRoleLevel.Officer;
                }

                // Any other role is set directly, which also allows lowering an Officer to Member.
                target.Role = newRole;
                Save();
                return (true, $"{targetName} is now {newRole}.");
            }
        }

        public (bool ok, string message) DisbandGuild(string uid)
        {
            lock (_lock)
            {
                if (!_db.PlayerToGuild.TryGetValue(uid, out int gid))
                    return (false, "You are not in a guild.");
                if (!_db.Guilds.TryGetValue(gid, out var guild))
                    return (false, "Guild not found.");
                if (!guild.CanDisband(uid))
                    return (false, "Only the Founder can disband the guild.");

                string name = guild.Name;
                // The name is captured before disbanding because the guild is removed from the
                // database.
                DisbandInternal(gid);
                Save();
                return (true, $"Guild '{name}' has been disbanded.");
            }
        }

        /// <summary>
        /// Does not lock or save; it relies on the caller holding the lock and saving afterwards.
        /// </summary>
        private void DisbandInternal(int gid)
        {
            if (_db.Guilds.TryGetValue(gid, out var guild))
            {
                // Every member's index entry is removed, so all former members can create or join
                // another guild at once.
                foreach (string uid in guild.Members.Keys)
                    _db.PlayerToGuild.Remove(uid);
                _db.Guilds.Remove(gid);
            }
            // Claims are removed by guild id even when the guild entry is already gone, which
            // clears any claims left pointing at it.
            _db.Claims.RemoveAll(c => c.GuildId == gid);
        }

        // ─── Land Claiming ───────────────────────────────────────────────

        public (bool ok, string message) ClaimChunk(string uid, int cx, int cz)
        {
            lock (_lock)
            {
                if (!_db.PlayerToGuild.TryGetValue(uid, out int gid))
                    return (false, "You are not in a guild.");
                if (!_db.Guilds.TryGetValue(gid, out var guild))
                    return (false, "Guild not found.");
                if (!guild.CanClaim(uid))
                    return (false, "You need Officer or Founder rank to claim land.");

                // A chunk can belong to one guild only; this check runs before the add, so
                // coordinates are never claimed twice.
                if (_db.Claims.Any(c => c.ChunkX == cx && c.ChunkZ == cz))
                    return (false, "This chunk is already claimed.");

                _db.Claims.Add(new GuildClaim { ChunkX = cx, ChunkZ = cz, GuildId = gid, ClaimedByUid = uid });
                Save();
                return (true, $"Chunk ({cx},{cz}) claimed for '{guild.Name}'.");
            }
        }

        public (bool ok, string message) UnclaimChunk(string uid, int cx, int cz)
        {
            lock (_lock)
            {
                if (!_db.PlayerToGuild.TryGetValue(uid, out int gid))
                    return (false, "You are not in a guild.");
                if (!_db.Guilds.TryGetValue(gid, out var guild))
                    return (false, "Guild not found.");
                if (!guild.CanClaim(uid))
                    return (false, "You need Officer or Founder rank to unclaim land.");

                // Matching on the guild id as well means a chunk owned by another guild reports
                // "doesn't own" instead of being removed.
                var claim = _db.Claims.FirstOrDefault(c => c.ChunkX == cx && c.ChunkZ == cz && c.GuildId == gid);
                if (claim == null)
                    return (false, "Your guild doesn't own this chunk.");

                _db.Claims.Remove(claim);
                Save();
                return (true, $"Chunk ({cx},{cz}) unclaimed.");
            }
        }

        public List<string> GetMemberUids(int guildId)
        {
            lock (_lock)
            {
                // A new list of uids is returned, so callers never hold the live member
                // dictionary.
                if (_db.Guilds.TryGetValue(guildId, out var g)) return new List<string>(g.Members.Keys);
                return new List<string>();
            }
        }

        public bool IsGuildMember(string uid, int guildId)
        {
            lock (_lock)
            {
                // Answers from the index alone, without looking at the guild's member list.
                return _db.PlayerToGuild.TryGetValue(uid, out int gid) && gid == guildId;
            }
        }

        public List<GuildClaim> GetClaimsForGuild(int guildId)
        {
            lock (_lock)
            {
                // ToList copies the matching claims while the lock is held, so the result stays
                // valid after the lock is released.
                return _db.Claims.Where(c => c.GuildId == guildId).ToList();
            }
        }
    }
}
