/*
 * Server-side mod system that reads a JSON config, builds only the feature helpers whose sections
 * are enabled, and applies the matching Harmony patch categories. Player create, join, respawn,
 * disconnect and death events are routed to the starting-inventory, respawn-protection and
 * scatter-spawn helpers. Each call is guarded by that feature's enabled flag, so the nullable
 * helpers are used only after they are built. The backup helper runs as a server thread, and after
 * each server resume a backup attempt is scheduled 30 seconds later. StartingInventory checks
 * configured codes against the world's blocks and items once at startup, then hands out stacks on
 * creation or respawn, with a per-player timeout between respawns.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace WelteRix
{
    public class WelteRix : ModSystem
    {
        public ICoreServerAPI serverAPI;
        private Harmony harmony;
        /// <summary>
        /// Each enabled flag is set together with its helper's construction, and the handlers test
        /// these flags rather than testing the helper for null.
        /// </summary>
        public bool siEnabled;
        private StartingInventory? si;
        public bool rpEnabled;
        private RespawnProtection? rp;
        public bool ssEnabled;
        private ScatterSpawn? ss;
        public bool abEnabled;
        private AutoBackup? ab;
        /// <summary>
        /// Returning true only for the server side means the mod loads only on the server, and
        /// StartServerSide is its only start hook.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide forSide) => forSide.IsServer();

        public override void StartServerSide(ICoreServerAPI api)
        {
            serverAPI = api;

            // The Harmony instance is keyed by the mod ID, and Dispose unpatches by that same ID.
            harmony = new Harmony(Mod.Info.ModID);

            // The config has to be loaded before any helper is constructed, because each helper
            // reads its own Settings section from it.
            Config config = LoadConfigFile(api);

            if (config.StartingInventory.Enabled)
            {
                siEnabled = true;
                si = new StartingInventory(this, config.StartingInventory.Settings);
            }
            if (config.RespawnProtection.Enabled)
            {
                rpEnabled = true;
                rp = new RespawnProtection(this, config.RespawnProtection.Settings);
                // Patches in this category are applied only when the feature is enabled, so a
                // disabled feature leaves the game code unpatched.
                harmony.PatchCategory("RespawnProtection");
            }
            if (config.ScatterSpawn.Enabled)
            {
                ssEnabled = true;
                ss = new ScatterSpawn(this, config.ScatterSpawn.Settings);
                harmony.PatchCategory("ScatterSpawn");
            }
            if (config.AutoBackup.Enabled)
            {
                abEnabled = true;
                ab = new AutoBackup(this, config.AutoBackup.Settings);
                serverAPI.Server.AddServerThread("PeldeDex-AutoBackup", ab);
            }

            serverAPI.Event.PlayerCreate += EventHandlerPlayerCreate;
            serverAPI.Event.PlayerJoin += EventHandlerPlayerJoin;
            serverAPI.Event.PlayerRespawn += EventHandlerPlayerRespawn;
            serverAPI.Event.PlayerDisconnect += EventHandlerPlayerLeave;
            serverAPI.Event.PlayerDeath += EventHandlerPlayerDeath;

            serverAPI.Event.ServerResume += EventHandlerServerResume;
        }

        /// <summary>
        /// LoadModConfig gives null when no file exists, and defaults are used in that case.
        /// StoreModConfig then runs in both cases, so the file on disk is written back each
        /// startup. If loading throws, for example on malformed JSON, the store step is skipped and
        /// defaults are used for this session only.
        /// </summary>
        private Config LoadConfigFile(ICoreAPI api)
        {
            Config? config;
            try
            {
                config = api.LoadModConfig<Config>("WelteRix.json");
                if (config == null)
                {
                    Mod.Logger.Debug("Configuration file doesn't exist, creating default file.");
                    config = new Config();
                }
                api.StoreModConfig<Config>(config, "WelteRix.json");
            }
            catch (Exception e)
            {
                Mod.Logger.Error("Config file failed to load, using defaults, " );
                Mod.Logger.Error(e);
                config = new Config();
            }
            return config;
        }

        /// <summary>
        /// The creation path gives items first, then starts protection, then assigns the spawn
        /// point.
        /// </summary>
        private void EventHandlerPlayerCreate(IServerPlayer player)
        {
            if (siEnabled)
            {
                // Passing false selects the creation path, which obeys GiveOnCreate and skips the
                // respawn timeout.
                si.GiveItems(player, false);
            }
            if (rpEnabled)
            {
                rp.ActivateMagicBubble(player);
            }
            if (ssEnabled)
            {
                ss.AssignPlayerSpawnPoint(player);
            }
        }
        private void EventHandlerPlayerJoin(IServerPlayer player)
        {
            if (rpEnabled)
            {
                rp.ActivateMagicBubble(player);
            }
        }
        /// <summary>
        /// Passing true to GiveItems applies the respawn timeout and, if configured, the separate
        /// respawn item list.
        /// </summary>
        private void EventHandlerPlayerRespawn(IServerPlayer player)
        {
            if (siEnabled)
            {
                si.GiveItems(player, true);
            }
            if (rpEnabled)
            {
                rp.ActivateMagicBubble(player);
            }
            if (ssEnabled)
            {
                ss.AssignPlayerSpawnPoint(player);
            }
        }
        /// <summary>
        /// Leaving the server and dying both call the same check-then-remove path on the protection
        /// helper.
        /// </summary>
        private void EventHandlerPlayerLeave(IServerPlayer player)
        {
            if (rpEnabled)
            {
                rp.CheckMagicBubbleThenRemove(player);
            }
        }
        private void EventHandlerPlayerDeath(IServerPlayer player, DamageSource ds)
        {
            if (rpEnabled)
            {
                rp.CheckMagicBubbleThenRemove(player);
            }
        }
        private void EventHandlerServerResume()
        {
            if (abEnabled)
            {
                // The delay is in milliseconds, so 30000 is 30 seconds after resume; the float
                // argument is not used.
                serverAPI.Event.RegisterCallback((someFloat) =>
                {
                    ab.TryBackup();
                }, 30000);
            }
        }
        public override void Dispose()
        {
            harmony?.UnpatchAll(Mod.Info.ModID);
        }
    }

    internal class StartingInventory
    {

        /// <summary>
        /// The parent provides the server API for block and item lookups and the mod logger.
        /// </summary>
        private WelteRix parent;

        private bool giveOnCreate;
        private bool giveOnRespawn;
        /// <summary>
        /// The timeout is in seconds and is clamped to at least 1.
        /// </summary>
        private int respawnTimeout;
        /// <summary>
        /// items and isItem are parallel lists: isItem[n] is true when items[n] resolved as an item
        /// and false when it resolved as a block.
        /// </summary>
        private List<SIItem> items;
        private List<bool> isItem;
        private bool rsItemsEnabled;
        private List<SIItem> rsItems;
        private List<bool> rsIsItem;

        public StartingInventory(WelteRix parent, SISettings settings)
        {
            this.parent = parent;
            giveOnCreate = settings.GiveOnCreate;
            giveOnRespawn = settings.GiveOnRespawn;
            respawnTimeout = settings.RespawnItemTimeout;
            if (respawnTimeout < 1)
            {
                respawnTimeout = 1;
            }

            items = new List<SIItem>();
            isItem = new List<bool>();

            // A code that matches both a block and an item is added twice, once for each kind, and
            // so is given twice. Entries with Number of 0 or less are dropped and logged as not
            // found, because found stays false.
            foreach (SIItem si in settings.Items)
            {
                bool found = false;

                AssetLocation code = new AssetLocation(si.Code);

                if (parent.serverAPI.World.GetBlock(code) != null && si.Number > 0)
                {
                    items.Add(si);
                    isItem.Add(false);
                    found = true;
                }

                if (parent.serverAPI.World.GetItem(code) != null && si.Number > 0)
                {
                    items.Add(si);
                    isItem.Add(true);
                    found = true;
                }

                if (!found)
                {
                    parent.Mod.Logger.Warning("StartingInventory: Failed to find block or item that matches code: "
                        + si.Code + ".");
                }
            }

            // When RespawnItems is null, rsItemsEnabled stays false and respawns receive the
            // normal items list.
            if(settings.RespawnItems is not null)
            {
                rsItemsEnabled = true;

                rsItems = new List<SIItem>();
                rsIsItem = new List<bool>();

                foreach(SIItem rsi in settings.RespawnItems)
                {
                    bool foundr = false;

                    AssetLocation rcode = new AssetLocation(rsi.Code);

                    if(parent.serverAPI.World.GetBlock(rcode) != null && rsi.Number > 0)
                    {
                        rsItems.Add(rsi);
                        rsIsItem.Add(false);
                        foundr = true;
                    }
                    if(parent.serverAPI.World.GetItem(rcode) != null && rsi.Number > 0)
                    {
                        rsItems.Add(rsi);
                        rsIsItem.Add(true);
                        foundr = true;
                    }
                    if(!foundr)
                    {
                        parent.Mod.Logger.Warning("StartingInventory: Failed to find block or item that matches code: "
                            + rsi.Code + ".");
                    }
                }
            }

            parent.Mod.Logger.Notification("StartingInventory enabled and loaded.");
        }

        internal void GiveItems(IServerPlayer player, bool respawn)
        {
            // For example, a respawn with GiveOnRespawn off returns here, and so does a creation
            // with GiveOnCreate off.
            if (respawn && !giveOnRespawn || !respawn && !giveOnCreate)
            {
                return;
            }

            // When no timestamp is stored yet, the default is now minus the timeout, so the check
            // below passes on the first respawn.
            DateTime lastRespawn = player.GetModData<DateTime>("PeldeDex-SI-lastRespawn", DateTime.UtcNow.AddSeconds(-respawnTimeout));

            // For example, with a 60-second timeout and a stamp at time t, a respawn at t+30 gives
            // nothing, while one at t+60 or later gives items.
            if (respawn && DateTime.UtcNow < lastRespawn.AddSeconds(respawnTimeout))
            {
                return;
            }

            List<SIItem> giveItems;
            List<bool> giveIsItem;

            // Both operands are bools, so the non-short-circuit & gives the same result as &&.
            if (rsItemsEnabled & respawn)
            {
                giveItems = rsItems;
                giveIsItem = rsIsItem;
            }
            else
            {
                giveItems = items;
                giveIsItem = isItem;
            }

            for (int n = 0; n < giveItems.Count; n++)
            {
                parent.Mod.Logger.Debug("StartingInventory: Giving " + player.PlayerName + " "
                        + giveItems[n].Number + " " + giveItems[n].Code);

                ItemStack stack;
                
                if (giveIsItem[n])
                {
                    // The block or item is looked up again by code for each stack; the isItem flag
                    // decides which lookup is used.
                    stack = new ItemStack(parent.serverAPI.World.GetItem(new AssetLocation(giveItems[n].Code)), giveItems[n].Number);
                }
                else
                {
                    stack = new ItemStack(parent.serverAPI.World.GetBlock(new AssetLocation(giveItems[n].Code)), giveItems[n].Number);
                }

                player.InventoryManager.TryGiveItemstack(stack, false);
            }

            // Only respawns update the timestamp, and only after the items are given, so creating
            // a player never starts the timeout.
            if (respawn)
            {
                player.SetModData<DateTime>("PeldeDex-SI-lastRespawn", DateTime.UtcNow);
            }
        }
    }

    enum SpawnAssignType { Random, Sequential }

}
