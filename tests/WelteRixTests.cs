/*
 * Drives a server host through text commands and checks each WelteRix feature by what it logs,
 * prints, writes to disk or stores on players and the save. Each test passes its own WelteRix.json
 * to the TestHost constructor, so the file is in place before the mods load; the settings test
 * instead starts without one. Player joins, moves, deaths and waits all go through host.Run. The
 * results are read back from chat, the log, player mod data and the backup folder.
 */
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each WelteRix job from the start, switched on in WelteRix.json, then the rules they rest on.
    /// </summary>
    public class WelteRixTests
    {
        /// <summary>
        /// Chat lines counted to tell how many bubbles were raised and popped; a player's chat
        /// survives leaving and rejoining, so counts add up across a whole test.
        /// </summary>
        private const string Bubble = "A bubble of protection surrounds you.";
        private const string Pops = "Your bubble of protection pops.";

        /// <summary>
        /// Counts non-overlapping occurrences: splitting "a-b-a" on "a" gives three pieces, so the
        /// count is 2; text without the part gives one piece and 0.
        /// </summary>
        private static int Count(string text, string part) => text.Split(part).Length - 1;

        /// <summary>
        /// Returns the position as an array so Assert.Equal can compare it element by element with
        /// a stored spawn point.
        /// </summary>
        private static double[] Where(TestHost host, string name)
        {
            var pos = host.Player(name).Entity.Pos;
            return new[] { pos.X, pos.Y, pos.Z };
        }

        // ---- settings ----

        [Fact]
        public void SettingsAreCreatedWhenMissingReadAndWrittenBackAndABrokenFileGivesDefaults()
        {
            // Built without starting so that no WelteRix.json exists when the mods first load.
            using var host = new TestHost(start: false);
            host.Start();
            Assert.Contains("Configuration file doesn't exist, creating default file.", host.Log());
            var created = JObject.Parse(File.ReadAllText(host.ConfigPath));
            // Every feature in the created default file is switched off, and none reports being
            // loaded.
            Assert.All(created.Properties(), feature => Assert.False((bool)feature.Value["Enabled"]));
            Assert.DoesNotContain("enabled and loaded", host.Log());

            host.Run("quit");
            // A file naming only one feature: the log shows it loaded, and the file is written
            // back with the missing default settings filled in, such as the 120 timeout.
            host.WriteConfig("{ \"StartingInventory\": { \"Enabled\": true } }");
            host.Start();
            Assert.Contains("StartingInventory enabled and loaded.", host.Log());
            Assert.Contains("\"RespawnItemTimeout\": 120", File.ReadAllText(host.ConfigPath));

            host.Run("quit");
            // Truncated JSON: loading fails, defaults with every feature off are used, and the
            // broken file is left on disk unchanged.
            host.WriteConfig("{ \"RespawnProtection\": { \"Enabled\": tru");
            host.Start();
            Assert.Contains("Error: [welterix] Config file failed to load, using defaults", host.Log());
            Assert.DoesNotContain("enabled and loaded", host.Log());
            Assert.Equal("{ \"RespawnProtection\": { \"Enabled\": tru", File.ReadAllText(host.ConfigPath));
        }

        // ---- starting inventory ----

        [Fact]
        public void NewPlayerGetsItemsAndRespawnGetsRespawnItemsOncePerTimeout()
        {
            // Three starting items: "torch" without a domain resolves to game:torch, and the
            // unknown code is reported at load and skipped; RespawnItemTimeout is 1.
            using var host = new TestHost(@"{ ""StartingInventory"": { ""Enabled"": true, ""Settings"": {
                ""Items"": [ { ""Code"": ""game:gear-temporal"", ""Number"": 2 }, { ""Code"": ""torch"", ""Number"": 4 },
                             { ""Code"": ""game:no-such-thing"", ""Number"": 1 } ],
                ""GiveOnRespawn"": true, ""RespawnItems"": [ { ""Code"": ""game:flint"", ""Number"": 3 } ], ""RespawnItemTimeout"": 1 } } }");
            Assert.Contains("Failed to find block or item that matches code: game:no-such-thing.", host.Log());
            Assert.Contains("alice holds: 2x game:gear-temporal, 4x game:torch", host.Run("join alice", "inv alice"));

            // Two deaths with no wait between them fall within the one-second timeout, so only one
            // flint handout follows, and the starting items stay in the inventory.
            host.Run("die alice", "respawn alice", "die alice", "respawn alice");
            Assert.Equal("2x game:gear-temporal, 4x game:torch, 3x game:flint", string.Join(", ", host.Player("alice").Inventory));
            // After 1.2 seconds the timeout has passed, so the next respawn adds a second 3x
            // flint.
            host.Run("wait 1.2", "die alice", "respawn alice");
            Assert.Equal(2, Count(host.Run("inv alice"), "3x game:flint"));
        }

        [Fact]
        public void RespawnWithoutRespawnItemsGivesTheItemsAndTheTimeoutIsAtLeastOneSecond()
        {
            // No items on join, a zero timeout and no RespawnItems list.
            using var host = new TestHost(@"{ ""StartingInventory"": { ""Enabled"": true, ""Settings"": {
                ""GiveOnCreate"": false, ""GiveOnRespawn"": true, ""RespawnItemTimeout"": 0 } } }");
            Assert.Contains("alice holds: nothing", host.Run("join alice", "inv alice"));
            // With no RespawnItems, the item list, which here yields one temporal gear, is given
            // on respawn; two respawns back to back give it only once, so a zero timeout acts as
            // one second. The trailing newline keeps anything else from following on that line.
            host.Run("die alice", "respawn alice", "die alice", "respawn alice");
            Assert.Contains("alice holds: 1x game:gear-temporal\n", host.Run("inv alice"));
        }

        // ---- respawn protection ----

        [Fact]
        public void BubbleProtectsOnJoinAndRespawnUntilAMoveAndLeavingOrDyingRemovesIt()
        {
            using var host = new TestHost(@"{ ""RespawnProtection"": { ""Enabled"": true } }");
            string output = host.Run("join alice", "target alice");
            // Joining raises exactly one bubble, and while it stands no creature may target alice.
            Assert.Equal(1, Count(output, Bubble));
            Assert.Contains("a creature may target alice: no", output);
            // Walking forward pops the bubble and makes her targetable again.
            Assert.Contains("a creature may target alice: yes", host.Run("act alice Forward", "target alice"));
            Assert.Contains(Pops, host.Chat("alice"));

            // Rejoining raises a fresh bubble; the leave before it popped nothing because no
            // bubble stood, so the count below is 2: the earlier move and the next leave.
            Assert.Contains("a creature may target alice: no", host.Run("leave alice", "join alice", "target alice"));
            host.Run("leave alice");
            Assert.Equal(2, Count(host.Chat("alice"), Pops));
            // Dying pops the bubble raised by this join, the third pop, and respawning raises the
            // fourth bubble.
            host.Run("join alice", "die alice");
            Assert.Equal(3, Count(host.Chat("alice"), Pops));
            Assert.Contains("a creature may target alice: no", host.Run("respawn alice", "target alice"));
            Assert.Equal(4, Count(host.Chat("alice"), Bubble));
        }

        [Fact]
        public void SprintLeavesTheBubbleAndAGlidePopsIt()
        {
            using var host = new TestHost(@"{ ""RespawnProtection"": { ""Enabled"": true } }");
            // Sprinting leaves the bubble up; gliding pops it, exactly once.
            Assert.Contains("may target alice: no", host.Run("join alice", "act alice Sprint", "target alice"));
            Assert.Contains("may target alice: yes", host.Run("act alice Glide", "target alice"));
            Assert.Equal(1, Count(host.Chat("alice"), Pops));
        }

        [Fact]
        public void ProtectTimeIsAtLeastOneSecondAndThenPops()
        {
            // MaxProtectTime 0 still protects for at least one second: at 0.5 s alice is
            // untargetable, and at 1.5 s the bubble has popped.
            using var host = new TestHost(@"{ ""RespawnProtection"": { ""Enabled"": true, ""Settings"": { ""MaxProtectTime"": 0 } } }");
            Assert.Contains("may target alice: no", host.Run("join alice", "wait 0.5", "target alice"));
            Assert.Contains("may target alice: yes", host.Run("wait 1", "target alice"));
            Assert.Contains(Pops, host.Chat("alice"));
        }

        [Fact]
        public void ABubbleRemovedByLeavingOrDyingLeavesNoTimerOrHandlerBehind()
        {
            // With a two-second limit, the first bubble pops on leave at 0 s and the second starts
            // at 1 s; at 2.3 s it still stands, so no timer left from the first bubble popped it
            // at 2 s. The later die and move give the only other pops, three in all, so no
            // leftover handler added one.
            using var host = new TestHost(@"{ ""RespawnProtection"": { ""Enabled"": true, ""Settings"": { ""MaxProtectTime"": 2 } } }");
            host.Run("join alice", "leave alice", "wait 1", "join alice", "wait 1.3");
            Assert.Contains("may target alice: no", host.Run("target alice"));
            host.Run("die alice", "respawn alice", "act alice Forward");
            Assert.Equal(3, Count(host.Chat("alice"), Pops));
        }

        // ---- scatter spawn ----

        [Fact]
        public void NewPlayersGetTheirOwnGridPointOnTheGroundAndRespawnThere()
        {
            // Deviation 0 and spawn radius 8, so each player lands on a grid point shifted by at
            // most 8 blocks.
            using var host = new TestHost(@"{ ""ScatterSpawn"": { ""Enabled"": true, ""Settings"": { ""SpawnPointDeviation"": 0 } } }", spawnRadius: 8);
            host.Run("join alice", "join bob", "wait 1");
            var points = new List<(int x, int z)>();
            foreach (var name in new[] { "alice", "bob" })
            {
                var p = Where(host, name);
                var spawn = host.Player(name).GetModData<PlayerSpawnPos>("PeldeDex-SS-CustomSpawn");
                // The player stands centred on the stored block, one block above the terrain
                // height there.
                Assert.Equal(spawn.x + 0.5, p[0]);
                Assert.Equal(spawn.z + 0.5, p[2]);
                Assert.Equal(host.Server.TerrainHeight(spawn.x, spawn.z) + 1, p[1]);
                // Offsets from 512000: x lies 5000 to either side, shifted 0 to 8 toward larger x,
                // e.g. dx = -4995 gives -5 in the -8..0 range. Adding 20000 keeps the z operand
                // positive, since C# % keeps the sign, so the remainder is the 0..8 shift and the
                // quotient is the row.
                int dx = spawn.x - 512000, dz = spawn.z - 512000;
                Assert.InRange(Math.Abs(dx) - 5000, dx < 0 ? -8 : 0, dx < 0 ? 0 : 8);
                Assert.InRange((dz + 20000) % 10000, 0, 8);
                // Column sign and row index identify the grid point, so the two players must
                // differ.
                points.Add((dx < 0 ? -1 : 1, (dz + 20000) / 10000));
            }
            Assert.NotEqual(points[0], points[1]);

            var spawnPoint = host.Player("alice").GetModData<PlayerSpawnPos>("PeldeDex-SS-CustomSpawn");
            // The stored spawn, including its height, is where a respawn must land even after
            // moving far away.
            var before = new double[] { spawnPoint.x + 0.5, spawnPoint.y.Value, spawnPoint.z + 0.5 };
            host.Run("goto alice 0 0", "die alice", "respawn alice");
            Assert.Equal(before, Where(host, "alice"));
            Assert.Contains("returning alice's custom spawn point", host.Log());

            // After a restart the saved point still applies, and the save records four distinct
            // used points: alice, bob, carol and dave.
            host.Restart();
            host.Run("join alice", "join carol", "join dave", "wait 1");
            Assert.Equal(before, Where(host, "alice"));
            Assert.Equal(4, host.Server.SaveGame.GetData<int[]>("PeldeDex-SS-UsedSP").Distinct().Count());
        }

        [Fact]
        public void GridHasRowsBetweenTheLatitudesInTwoColumnsAndANewLoopOnceHalfIsUsed()
        {
            // Latitudes -10500 to 10000 give three rows 10000 apart starting at -10250: -10250,
            // -250 and 9750.
            using var host = new TestHost(@"{ ""ScatterSpawn"": { ""Enabled"": true, ""Settings"": {
                ""MaxNorthLatitude"": -10500, ""MaxSouthLatitude"": 10000, ""SpawnPointDeviation"": 0 } } }");
            Assert.Contains("Spawn Grid created with 3 rows, -10250 offset.", host.Log());
            host.Run("join p1", "join p2", "join p3", "join p4", "wait 1");
            var points = new[] { "p1", "p2", "p3", "p4" }.Select(n => host.Player(n).GetModData<PlayerSpawnPos>("PeldeDex-SS-CustomSpawn")).ToList();
            Assert.All(points, p => Assert.Contains(p.z - 512000, new[] { -10250, -250, 9750 }));
            // Three rows times two columns is six points; the first three players take three
            // distinct ones at 5000, and the fourth goes out to 15000.
            Assert.All(points.Take(3), p => Assert.Equal(5000, Math.Abs(p.x - 512000)));
            Assert.Equal(3, points.Take(3).Select(p => (p.x, p.z)).Distinct().Count());
            Assert.Equal(15000, Math.Abs(points[3].x - 512000));
        }

        // ---- automatic backup ----

        [Fact]
        public void BackupZipsTheSaveAfterTheIntervalKeepsTheCapAndNeedsASaveFile()
        {
            // QuickBackupTime 1 and a cap of two zips.
            using var host = new TestHost(@"{ ""AutoBackup"": { ""Enabled"": true, ""Settings"": { ""QuickBackupTime"": 1, ""MaxQuickBackups"": 2 } } }");
            string folder = Path.Combine(host.Dir, "ServerUtilitiesBackups");
            // Two old zips fill the cap; the folder already exists after start, or these writes
            // would throw.
            File.WriteAllText(Path.Combine(folder, "default-q-200001010000.zip"), "old");
            File.WriteAllText(Path.Combine(folder, "default-q-200001020000.zip"), "old");
            host.Run("join alice", "save");
            // With the save file gone, the backup reports it and writes no zip.
            File.Delete(host.Server.CurrentWorldName);
            host.Run("wait 31");
            Assert.Contains("AutoBackup: Save file location not found", host.Log());
            Assert.Equal(2, Directory.GetFiles(folder).Length);

            // After a fresh save the backup runs: the oldest zip is removed to keep two, and the
            // new zip, named by time to the minute, holds only the save file.
            host.Run("save", "wait 33");
            Assert.Contains("AutoBackup has finished", host.Chat("alice"));
            var zips = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToList();
            Assert.Equal(2, zips.Count);
            Assert.Equal("default-q-200001020000.zip", zips[0]);
            Assert.Matches(@"^default-q-\d{12}\.zip$", zips[1]);
            using var zip = ZipFile.OpenRead(Path.Combine(folder, zips[1]));
            Assert.Equal("default.vcdbs", zip.Entries.Single().Name);
        }

        [Fact]
        public void BackupThatFailsIsNotRetriedEachSecond()
        {
            // QuickBackupTime 1; the backup will meet an existing zip name.
            using var host = new TestHost(@"{ ""AutoBackup"": { ""Enabled"": true, ""Settings"": { ""QuickBackupTime"": 1 } } }");
            // The zip names of the minutes the backup can fall in are already taken.
            foreach (int seconds in new[] { 50, 70, 90 })
                File.WriteAllText(Path.Combine(host.Dir, "ServerUtilitiesBackups", $"default-q-{DateTime.UtcNow.AddSeconds(seconds):yyyyMMddHHmm}.zip"), "taken");
            // Across both waits, the failing backup starts compressing only once.
            host.Run("join alice", "wait 31", "save", "wait 34");
            Assert.Equal(1, Count(host.Log(), "AutoBackup: Compressing save file"));
        }
    }
}
