/*
 * Plays each guild job end to end through TestHost, the way a player would. Run takes script
 * commands such as join, key, click, type, goto, wait and leave, and Screen and Chat return what a
 * player sees in dialogs and in chat. Successes and refusals are told apart by coloured [Guild]
 * chat prefixes, while menu status lines show their colour in the rendered screen. Every test
 * builds its own host, and WolvesWithBob gives a shared two-member start. Some tests read or break
 * the saved shadowguilds.json in the host's directory, or restart the host, to check persistence.
 */
using Newtonsoft.Json.Linq;
using ShadowGuilds;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each guild job as a player plays it: hotkey, typing and clicks in the menu and the HUD.
    /// </summary>
    public class ShadowGuildsJobTests
    {
        /// <summary>
        /// Chat prefix of a refused action, in red.
        /// </summary>
        private const string Red = "<font color=\"#ff6666\">[Guild] ";
        /// <summary>
        /// Chat prefix of a successful action and of guild chat lines, in green.
        /// </summary>
        private const string Green = "<font color=\"#aaffaa\">[Guild] ";

        /// <summary>
        /// alice founds Wolves and bob joins it through the HUD popup.
        /// </summary>
        private static TestHost WolvesWithBob()
        {
            var host = new TestHost();
            host.Run("join alice", "join bob");
            host.CreateGuild("alice", "Wolves", "wlf");
            host.Invite("alice", "bob");
            // bob accepts through the invite popup, and alice's menu is then switched to the
            // Overview tab.
            host.Run("click bob Accept", "click alice Overview");
            return host;
        }

        [Fact]
        public void HotkeyOpensMenuTabsSwitchAndTitleBarCloses()
        {
            using var host = new TestHost();
            // The BackSlash hotkey toggles the menu. It opens on Overview, and the selected tab's
            // label is drawn as <[...]>.
            host.Run("join alice", "key alice BackSlash");
            Assert.Contains("== Shadow Guilds ==", host.Screen("alice"));
            Assert.Contains("<[Overview]>", host.Screen("alice"));
            host.Run("click alice Members");
            Assert.Contains("<[Members]>", host.Screen("alice"));
            host.Run("click alice Claims");
            Assert.Contains("<[Claims]>", host.Screen("alice"));
            host.Run("click alice Invites");
            Assert.Contains("No pending guild invites.", host.Screen("alice"));
            // X on the title bar closes the dialog. The next hotkey press reopens it on Overview
            // rather than on the Invites tab last shown, and a second press closes it again.
            host.Run("click alice X");
            Assert.Contains("alice has no dialog open.", host.Screen("alice"));
            host.Run("key alice BackSlash");
            Assert.Contains("<[Overview]>", host.Screen("alice"));
            host.Run("key alice BackSlash");
            Assert.Contains("alice has no dialog open.", host.Screen("alice"));
        }

        [Fact]
        public void CreateGuildFromOverviewAndBadTagIsRefusedInRed()
        {
            using var host = new TestHost();
            host.Run("join alice", "join bob");
            host.CreateGuild("alice", "Wolves", "wlf");
            Assert.Contains(Green + "Guild 'Wolves' [WLF] created!", host.Chat("alice"));
            Assert.Contains("Guild: Wolves [WLF]", host.Screen("alice"));
            Assert.Contains("Your rank: Founder", host.Screen("alice"));

            // TOOLONG has seven characters, over the five allowed for a tag, so bob gets a red
            // refusal and stays without a guild.
            host.CreateGuild("bob", "Bears", "TOOLONG");
            Assert.Contains(Red + "Guild tag must be 1-5 characters.", host.Chat("bob"));
            Assert.Contains("You are not in a guild.", host.Screen("bob"));
        }

        [Fact]
        public void InviteOnlinePlayerByNameAndUnknownNameShowsRedStatus()
        {
            using var host = new TestHost();
            host.Run("join alice", "join bob");
            host.CreateGuild("alice", "Wolves", "wlf");
            // bob sees the invite at once as a popup and later as a line in his Invites tab.
            host.Invite("alice", "bob");
            Assert.Contains(Green + "Invite sent to bob.", host.Chat("alice"));
            Assert.Contains("alice invited you\nto join Wolves", host.Screen("bob"));
            host.Run("key bob BackSlash", "click bob Invites");
            Assert.Contains("Wolves  (from alice)", host.Screen("bob"));

            // zed never joined, so alice's menu shows a status line rendered in the red colour.
            host.Invite("alice", "zed");
            Assert.Contains("Player 'zed' not found online. (#ff6666)", host.Screen("alice"));
        }

        [Fact]
        public void AcceptFromPopupOrInvitesTabTellsTheOtherMembers()
        {
            using var host = WolvesWithBob();
            Assert.Contains(Green + "You joined 'Wolves'!", host.Chat("bob"));
            Assert.Contains(Green + "bob joined Wolves!", host.Chat("alice"));
            Assert.DoesNotContain("sgpopup", host.Screen("bob"));

            host.Run("join carol");
            host.Invite("alice", "carol");
            // carol's invite popup is still open while she uses the Invites tab, so "Accept #2"
            // picks the second Accept button, the one in the tab.
            host.Run("key carol BackSlash", "click carol Invites", "click carol Accept #2");
            // bob, who took no part in the invite, is told about the join as well.
            Assert.Contains(Green + "carol joined Wolves!", host.Chat("bob"));
            host.Run("click carol Overview");
            Assert.Contains("Members: 3", host.Screen("carol"));
        }

        [Fact]
        public void DeclineFromPopupOrInvitesTab()
        {
            using var host = new TestHost();
            host.Run("join alice", "join bob");
            host.CreateGuild("alice", "Wolves", "wlf");
            host.Invite("alice", "bob");
            // Declining on the popup closes it and removes the invite, so the Invites tab is then
            // empty.
            host.Run("click bob Decline");
            Assert.DoesNotContain("sgpopup", host.Screen("bob"));
            host.Run("key bob BackSlash", "click bob Invites");
            Assert.Contains("No pending guild invites.", host.Screen("bob"));

            host.Invite("alice", "bob");
            host.Run("click bob Decline #2");
            Assert.Contains("No pending guild invites.", host.Screen("bob"));
            // Run returns the output of its commands; here that is the text printed by "screen
            // bob".
            Assert.Contains("You are not in a guild.", host.Run("click bob Overview", "screen bob"));
        }

        [Fact]
        public void GuildChatReachesEveryMemberAndLongMessagesAreRefused()
        {
            using var host = WolvesWithBob();
            // carol is online but not in Wolves, so she must not receive the message.
            host.Run("join carol", "type alice chatinput hello there", "click alice Send");
            Assert.Contains(Green + "[WLF] alice: hello there", host.Chat("alice"));
            Assert.Contains(Green + "[WLF] alice: hello there", host.Chat("bob"));
            Assert.DoesNotContain("hello there", host.Chat("carol"));
            // The input box is emptied after sending.
            Assert.Contains("[chatinput: ]", host.Screen("alice"));

            // 257 characters is one over the limit, so the message is refused to the sender and
            // never reaches bob.
            host.Run("type alice chatinput " + new string('a', 257), "click alice Send");
            Assert.Contains(Red + "Message too long (max 256 chars).", host.Chat("alice"));
            Assert.DoesNotContain("aaaa", host.Chat("bob"));
        }

        [Fact]
        public void FounderPromotesAndDemotes()
        {
            using var host = WolvesWithBob();
            // bob is alice's only other member, so her Members tab has a single Promote button, on
            // his row.
            host.Run("click alice Members", "click alice Promote");
            Assert.Contains(Green + "bob is now Officer.", host.Chat("alice"));
            Assert.Contains("bob  —  Officer", host.Screen("alice"));
            host.Run("key bob BackSlash");
            Assert.Contains("Your rank: Officer", host.Screen("bob"));

            host.Run("click alice Demote");
            Assert.Contains(Green + "bob is now Member.", host.Chat("alice"));
            // bob's open menu updates by itself and shows the demotion without being reopened.
            Assert.Contains("Your rank: Member", host.Screen("bob"));
        }

        [Fact]
        public void KickMemberOfLowerRank()
        {
            using var host = WolvesWithBob();
            host.Run("click alice Members", "click alice Kick");
            Assert.Contains(Green + "bob was kicked from 'Wolves'.", host.Chat("alice"));
            Assert.Contains(Red + "You were kicked from the guild by alice.", host.Chat("bob"));
            // After the kick Wolves has only its Founder, so alice's list has no Kick button left.
            Assert.DoesNotContain("<Kick>", host.Screen("alice"));
            host.Run("key bob BackSlash");
            Assert.Contains("You are not in a guild.", host.Screen("bob"));
        }

        [Fact]
        public void LeaveGuildRefusesFounderWithMembersAndFounderAloneEndsTheGuild()
        {
            using var host = WolvesWithBob();
            // alice claims a chunk first so that the final check can show that ending the guild
            // also drops its claims from the saved file.
            host.Run("click alice Claims", "click alice Claim Current Chunk", "click alice Overview", "click alice Leave Guild");
            Assert.Contains(Red + "You are the Founder.", host.Chat("alice"));

            host.Run("key bob BackSlash", "click bob Leave Guild");
            Assert.Contains(Green + "You left 'Wolves'.", host.Chat("bob"));
            Assert.Contains(Green + "bob left the guild.", host.Chat("alice"));

            // Once alone, the Founder may leave. This ends the guild, so Guilds and Claims in the
            // saved JSON are both empty.
            host.Run("click alice Leave Guild");
            Assert.Contains("You are not in a guild.", host.Screen("alice"));
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(host.Dir, "shadowguilds.json")));
            Assert.Empty(saved["Guilds"]);
            Assert.Empty(saved["Claims"]);
        }

        [Fact]
        public void DisbandTellsEveryOnlineMember()
        {
            using var host = WolvesWithBob();
            // Every online member is told, the Founder included.
            host.Run("click alice Disband Guild");
            Assert.Contains(Green + "Guild 'Wolves' has been disbanded.", host.Chat("bob"));
            Assert.Contains(Green + "Guild 'Wolves' has been disbanded.", host.Chat("alice"));
            Assert.Contains("You are not in a guild.", host.Screen("alice"));
        }

        [Fact]
        public void ClaimAndUnclaimTheCurrentChunkAndAHeldChunkIsRefused()
        {
            using var host = new TestHost();
            // A chunk is the block position divided by 32 and floored. alice at (100,-40) gives
            // 3.125 and -1.25, so chunk (3,-2). bob at (120,-60) gives 3.75 and -1.875, the same
            // chunk.
            host.Run("join alice", "join bob", "goto alice 100 -40", "goto bob 120 -60");
            host.CreateGuild("alice", "Wolves", "wlf");
            host.Run("click alice Claims", "click alice Claim Current Chunk");
            Assert.Contains(Green + "Chunk (3,-2) claimed for 'Wolves'.", host.Chat("alice"));
            // Chat writes the chunk as (3,-2), while the Claims list writes (3, -2).
            Assert.Contains("Chunk (3, -2)", host.Screen("alice"));

            host.CreateGuild("bob", "Bears", "brs");
            // bob stands in alice's chunk, so both his claim and his unclaim are refused.
            host.Run("click bob Claims", "click bob Claim Current Chunk");
            Assert.Contains(Red + "This chunk is already claimed.", host.Chat("bob"));
            host.Run("click bob Unclaim Current Chunk");
            Assert.Contains(Red + "Your guild doesn't own this chunk.", host.Chat("bob"));

            host.Run("click alice Unclaim Current Chunk");
            Assert.Contains(Green + "Chunk (3,-2) unclaimed.", host.Chat("alice"));
            Assert.Contains("No chunks claimed yet.", host.Screen("alice"));
        }

        [Fact]
        public void JoiningPlayerGetsStateAndOnePopupPerInviteThatGoesAfterThirtySeconds()
        {
            using var host = new TestHost();
            host.Run("join alice", "join dave", "join bob");
            host.CreateGuild("alice", "Wolves", "wlf");
            host.CreateGuild("dave", "Bears", "brs");
            host.Invite("alice", "bob");
            host.Invite("dave", "bob");
            // After rejoining, alice's guild state is back. bob gets one popup for each pending
            // invite, numbered from sgpopup-0.
            host.Run("leave bob", "leave alice", "join bob", "join alice", "key alice BackSlash");
            Assert.Contains("Guild: Wolves [WLF]", host.Screen("alice"));
            string screen = host.Screen("bob");
            Assert.Contains("-- sgpopup-0 --", screen);
            Assert.Contains("-- sgpopup-1 --", screen);
            Assert.Contains("to join Wolves", screen);
            Assert.Contains("to join Bears", screen);

            // Waiting 32 seconds passes the thirty that a popup stays, so none remain.
            host.Run("wait 32");
            Assert.DoesNotContain("sgpopup", host.Screen("bob"));
        }

        [Fact]
        public void GuildDataIsSavedAsJsonAndLoadedAtStart()
        {
            using var host = WolvesWithBob();
            // alice at (40,40) claims chunk (1,1). The invite to carol is saved as well.
            host.Run("join carol", "goto alice 40 40", "click alice Claims", "click alice Claim Current Chunk");
            host.Invite("alice", "carol");
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(host.Dir, "shadowguilds.json")));
            Assert.Single(saved["Claims"]);

            // After the restart everything comes back from the saved file: the guild, its two
            // members, its claim, and carol's invite, which reappears as a popup when she joins.
            host.Restart();
            host.Run("join alice", "join carol", "key alice BackSlash");
            Assert.Contains("Guild: Wolves [WLF]", host.Screen("alice"));
            Assert.Contains("Members: 2  |  Claims: 1 chunks", host.Screen("alice"));
            host.Run("click alice Members");
            Assert.Contains("bob  —  Member", host.Screen("alice"));
            Assert.Contains("to join Wolves", host.Screen("carol"));

            // An unreadable file is kept aside, not overwritten by the next save.
            string file = Path.Combine(host.Dir, "shadowguilds.json");
            // quit stops the host, so the file can be replaced with truncated JSON before Start
            // reads it.
            host.Run("quit");
            File.WriteAllText(file, "{ \"Guilds\": ");
            host.Start();
            host.Run("join bob");
            // Creating a guild makes the host save, and the broken text must then be found
            // unchanged in shadowguilds.json.bak.
            host.CreateGuild("bob", "Bears", "brs");
            Assert.Equal("{ \"Guilds\": ", File.ReadAllText(file + ".bak"));
        }

        [Fact]
        public void GuildManagerAnswersOtherCode()
        {
            using var host = new TestHost();
            host.Run("join alice", "join bob", "goto alice 70 10");
            host.CreateGuild("alice", "Wolves", "wlf");
            host.Run("click alice Claims", "click alice Claim Current Chunk");

            // A second GuildManager set up on the host's directory reads what the running host
            // saved. Player uids in the host are the names prefixed with "uid-".
            var manager = new GuildManager(host.Server);
            manager.Init(host.Dir);
            var guild = manager.GetGuildByPlayer("uid-alice");
            Assert.Equal("Wolves", manager.GetGuildById(guild.Id).Name);
            // An id with no guild gives null.
            Assert.Null(manager.GetGuildById(guild.Id + 1));
            Assert.True(manager.IsGuildMember("uid-alice", guild.Id));
            Assert.False(manager.IsGuildMember("uid-bob", guild.Id));
            // alice at block (70,10) claimed chunk (2,0), since 70/32 floors to 2 and 10/32 floors
            // to 0.
            Assert.True(manager.IsChunkClaimed(2, 0, out int owner));
            Assert.Equal(guild.Id, owner);
            // For an unclaimed chunk the out value is -1.
            Assert.False(manager.IsChunkClaimed(0, 2, out owner));
            Assert.Equal(-1, owner);
        }
    }
}
