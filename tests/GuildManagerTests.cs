/*
 * Exercises GuildManager's rules directly, without any menu: ranks, name and tag checks, invites
 * and their expiry, founder hand-over and chunk ownership. xUnit builds a new class instance for
 * each test, so every test gets its own temporary directory and a freshly initialised manager, and
 * Dispose removes that directory afterwards. The Wolves helper builds the shared starting guild.
 * The invite test moves time forward by editing the manager's saved JSON and reloading it.
 */
using Newtonsoft.Json.Linq;
using ShadowGuilds;
using Vintagestory.Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The guild rules that the menu's jobs rest on, straight on the GuildManager.
    /// </summary>
    public sealed class GuildManagerTests : IDisposable
    {
        /// <summary>
        /// A separate directory for each test instance keeps one test's saved guild file from being
        /// read by another.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("guilds-").FullName;
        private readonly GuildManager manager;

        public GuildManagerTests()
        {
            manager = new GuildManager(new ServerMain(dir));
            // Init is given the same directory as the server; the invite test relies on the
            // manager saving shadowguilds.json there.
            manager.Init(dir);
        }

        /// <summary>
        /// The recursive delete also removes the saved guild file and anything else the manager
        /// wrote there.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Founder "a" with guild Wolves; each further uid is invited and joins as a Member.
        /// </summary>
        private Guild Wolves(params string[] members)
        {
            // Only the third tuple element, the guild, is kept; the success flag and reason are
            // ignored in this setup.
            var (_, _, guild) = manager.CreateGuild("a", "A", "Wolves", "wlf");
            foreach (var uid in members)
            {
                // The display name is the uid in capitals, so uid "b" shows as "B". The invite
                // result is not checked here, but the accept below fails the test if the invite
                // was refused.
                manager.SendInvite("a", "A", uid, uid.ToUpper());
                Assert.True(manager.AcceptInvite(uid, uid.ToUpper(), guild.Id).ok);
            }
            return guild;
        }

        [Fact]
        public void RanksDecideWhoMayInviteKickClaimAndPromote()
        {
            // b, c and d are all plain Members, so b is first refused every Officer or Founder
            // action.
            var guild = Wolves("b", "c", "d");
            Assert.Equal("You don't have permission to invite players (Officer+ only).", manager.SendInvite("b", "B", "x", "X").message);
            Assert.Equal("You don't have permission to kick members.", manager.KickMember("b", "c", "C").message);
            Assert.Equal("You need Officer or Founder rank to claim land.", manager.ClaimChunk("b", 1, 1).message);
            Assert.Equal("Only the Founder can change roles.", manager.PromoteMember("b", "c", "C", GuildRoleLevel.Officer).message);

            // As Officers, b and d may invite and claim. Kicking needs a strictly lower rank, so b
            // still cannot kick fellow Officer d or the Founder, and only the Founder may change
            // roles.
            Assert.True(manager.PromoteMember("a", "b", "B", GuildRoleLevel.Officer).ok);
            Assert.True(manager.PromoteMember("a", "d", "D", GuildRoleLevel.Officer).ok);
            Assert.True(manager.SendInvite("b", "B", "x", "X").ok);
            Assert.True(manager.ClaimChunk("b", 1, 1).ok);
            Assert.Equal("You can only kick members with lower rank than yours.", manager.KickMember("b", "d", "D").message);
            Assert.Equal("You can only kick members with lower rank than yours.", manager.KickMember("b", "a", "A").message);
            Assert.Equal("Only the Founder can change roles.", manager.PromoteMember("b", "c", "C", GuildRoleLevel.Officer).message);
            Assert.True(manager.KickMember("b", "c", "C").ok);
            Assert.False(manager.IsGuildMember("c", guild.Id));
        }

        [Fact]
        public void NamesAreUniqueIgnoringCaseAndSpacesAndNameAndTagLengthsAreChecked()
        {
            Wolves();
            // The name is trimmed and compared without regard to case, so "  wolves " collides
            // with Wolves; the message quotes the trimmed input, not the stored name.
            Assert.Equal("A guild named 'wolves' already exists.", manager.CreateGuild("b", "B", "  wolves ", "wlf").reason);
            // A name of only spaces is empty after trimming and fails the 1-32 length rule, as the
            // 33-character name below does.
            Assert.Equal("Guild name must be 1-32 characters.", manager.CreateGuild("b", "B", "   ", "x").reason);
            Assert.Equal("Guild name must be 1-32 characters.", manager.CreateGuild("b", "B", new string('n', 33), "x").reason);
            Assert.Equal("Guild tag must be 1-5 characters.", manager.CreateGuild("b", "B", "Bears", "").reason);
            // Founder "a" is refused even with a valid new name, because a player may be in only
            // one guild.
            Assert.Equal("You are already in a guild. Leave it first.", manager.CreateGuild("a", "A", "Bears", "brs").reason);
            // Spaces around the name and tag are trimmed and the tag is stored in capitals, so "
            // brs " becomes "BRS".
            var (ok, _, bears) = manager.CreateGuild("b", "B", " Bears ", " brs ");
            Assert.True(ok);
            Assert.Equal(("Bears", "BRS"), (bears.Name, bears.Tag));
        }

        [Fact]
        public void InvitesAreSinglePerGuildAndExpire()
        {
            var guild = Wolves("b");
            Assert.Equal("You cannot invite yourself.", manager.SendInvite("a", "A", "a", "A").message);
            Assert.Equal("B is already in a guild.", manager.SendInvite("a", "A", "b", "B").message);
            Assert.True(manager.SendInvite("a", "A", "c", "C").ok);
            Assert.Equal("C already has a pending invite to your guild.", manager.SendInvite("a", "A", "c", "C").message);

            string file = Path.Combine(dir, "shadowguilds.json");
            var saved = JObject.Parse(File.ReadAllText(file));
            // Invites are saved under PlayerInvites, keyed by the invitee's uid, each with
            // ExpiresAt in Unix seconds. Setting it one second in the past and calling Load leaves
            // the pending invite already expired.
            saved["PlayerInvites"]["c"][0]["ExpiresAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1;
            File.WriteAllText(file, saved.ToString());
            manager.Load();
            // Accepting an expired invite fails and removes it, so the list is empty and Wolves
            // can invite c again at once.
            Assert.Equal("That invite has expired.", manager.AcceptInvite("c", "C", guild.Id).message);
            Assert.Empty(manager.GetInvitesForPlayer("c"));
            Assert.True(manager.SendInvite("a", "A", "c", "C").ok);
            Assert.True(manager.AcceptInvite("c", "C", guild.Id).ok);
        }

        [Fact]
        public void FounderLeavesOnlyAloneAndHandsOverByPromotion()
        {
            var guild = Wolves("b");
            // This claim at (4,4) is checked at the end, to show that ending the guild releases
            // its land.
            manager.ClaimChunk("a", 4, 4);
            Assert.StartsWith("You are the Founder.", manager.LeaveGuild("a").message);
            Assert.Equal("You cannot change your own role.", manager.PromoteMember("a", "a", "A", GuildRoleLevel.Member).message);

            // Promoting another member to Founder hands over the rank and drops the old Founder to
            // Officer, after which a may leave.
            Assert.True(manager.PromoteMember("a", "b", "B", GuildRoleLevel.Founder).ok);
            Assert.Equal(GuildRoleLevel.Officer, guild.GetRole("a"));
            Assert.Equal(GuildRoleLevel.Founder, guild.GetRole("b"));
            Assert.True(manager.LeaveGuild("a").ok);
            // b is now the Founder but alone, so leaving ends the guild and frees its chunk.
            Assert.True(manager.LeaveGuild("b").ok);
            Assert.Null(manager.GetGuildById(guild.Id));
            Assert.False(manager.IsChunkClaimed(4, 4, out _));
        }

        [Fact]
        public void AChunkHasOneOwnerAndOnlyItsGuildUnclaimsIt()
        {
            Wolves();
            var (_, _, bears) = manager.CreateGuild("b", "B", "Bears", "brs");
            // Negative chunk coordinates are accepted like any others.
            Assert.True(manager.ClaimChunk("a", -1, 2).ok);
            // A claimed chunk is refused to every guild, including the one that already owns it.
            Assert.Equal("This chunk is already claimed.", manager.ClaimChunk("a", -1, 2).message);
            Assert.Equal("This chunk is already claimed.", manager.ClaimChunk("b", -1, 2).message);
            Assert.Equal("Your guild doesn't own this chunk.", manager.UnclaimChunk("b", -1, 2).message);

            // Disbanding Wolves frees its chunk, so Bears can claim it and becomes the owner that
            // IsChunkClaimed reports.
            Assert.True(manager.DisbandGuild("a").ok);
            Assert.True(manager.ClaimChunk("b", -1, 2).ok);
            Assert.True(manager.IsChunkClaimed(-1, 2, out int owner));
            Assert.Equal(bears.Id, owner);
        }
    }
}
