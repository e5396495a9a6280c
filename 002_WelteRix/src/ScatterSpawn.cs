/*
 * Assigns each new player a personal spawn point from a grid of two columns west and east of the
 * world's default spawn, and makes the server use it. ScatterSpawn builds the grid, picks random
 * unused points, and keeps used indexes and the loop counter in the save game so progress survives
 * restarts. DefaultSpawnOverride, a Harmony postfix on ServerMain.GetSpawnPosition, swaps the
 * map-middle result for the player's stored point. Once half the points are taken, both columns
 * move one spacing further out and every index is free again.
 */
using HarmonyLib;
using Vintagestory.API.Server;
using Vintagestory.API.Common;
using System.Reflection;
using Vintagestory.Server;
using Vintagestory.API.Common.Entities;

namespace WelteRix
{

    internal class ScatterSpawn
    {
        private WelteRix parent;
        private int maxNorLat;
        private int maxSouLat;
        private int disBetweenSpawns;
        private int spawnDeviation;
        private SpawnAssignType spawnAssignType;
        private bool coordToPlayerSpawn;
        /// <summary>
        /// Rows per column; indexes 0 to rows-1 are the west column and rows to 2*rows-1 the east
        /// column.
        /// </summary>
        private int rows;
        private int offset;
        /// <summary>
        /// Times the columns have been pushed outward; the column x distance is (0.5+loop)
        /// spacings.
        /// </summary>
        private int loop;
        private List<int> unusedSP;
        private List<int> usedSP;


        public ScatterSpawn(WelteRix parent, SSSettings settings)
        {
            this.parent = parent;
            maxNorLat = settings.MaxNorthLatitude;
            // Clamping keeps north negative and south positive, so the span is at least 2 and
            // there is at least 1 row.
            if (maxNorLat >= 0)
            {
                maxNorLat = -1;
            }
            maxSouLat = settings.MaxSouthLatitude;
            if (maxSouLat <= 0)
            {
                maxSouLat = 1;
            }
            disBetweenSpawns = settings.DistanceBetweenSpawns;
            if (disBetweenSpawns < 1)
            {
                disBetweenSpawns = 1;
            }
            spawnDeviation = settings.SpawnPointDeviation;
            if (spawnDeviation < 0)
            {
                spawnDeviation = 0;
            }
            if (!Enum.TryParse(settings.SpawnPointAssignment, out spawnAssignType))
            {
                spawnAssignType = SpawnAssignType.Random;
            }
            spawnAssignType = SpawnAssignType.Random; // it is the only method rn
            coordToPlayerSpawn = settings.CoordinatesToPlayerSpawn;

            // Stored so the static DefaultSpawnOverride, which has no reference to this object,
            // can read the option from the save game.
            parent.serverAPI.WorldManager.SaveGame.StoreData("PeldeDex-SS-coordToPlayerSpawn", coordToPlayerSpawn);

            BuildSpawnGrid();
            // Indexes taken before the last restart are removed from the fresh grid, so picking
            // continues within the same loop.
            usedSP = new List<int>(parent.serverAPI.WorldManager.SaveGame.GetData("PeldeDex-SS-UsedSP", new int[] { }));
            loop = parent.serverAPI.WorldManager.SaveGame.GetData<int>("PeldeDex-SS-Loop", 0);
            if (usedSP.Count != 0)
            {
                foreach (int spawnIndex in usedSP)
                {
                    unusedSP.Remove(spawnIndex);
                }
            }

            parent.Mod.Logger.VerboseDebug(String.Format("ScatterSpawn: Start with loop {0} with {1} of {2} spawn points used.", loop, usedSP.Count, rows * 2));

            parent.Mod.Logger.Notification("ScatterSpawn enabled and loaded.");
        }

        private void BuildSpawnGrid()
        {
            if (spawnAssignType == SpawnAssignType.Random)
            {
                // With -20000, 20000 and spacing 10000: span 40000 gives 5 rows, remainder 0,
                // offset -20000, and 10 indexes. With spacing 15000: 40000/15000 = 2, so 3 rows,
                // remainder 10000, offset -15000, centring rows at -15000, 0 and 15000.
                int totalLatitude = maxSouLat - maxNorLat;
                rows = totalLatitude / disBetweenSpawns;
                rows++;
                int remainder = totalLatitude % disBetweenSpawns;
                offset = maxNorLat + (remainder / 2);
                parent.Mod.Logger.VerboseDebug(String.Format("ScatterSpawn: Spawn Grid created with {0} rows, {1} offset.", rows, offset));

                unusedSP = new List<int>();
                for (int i = 0; i < rows*2; i++)
                {
                    unusedSP.Add(i);
                }
            }
        }

        private PlayerSpawnPos GetSpawnPoint()
        {
            PlayerSpawnPos newSpawn = new PlayerSpawnPos();
            newSpawn.x = (int)parent.serverAPI.World.DefaultSpawnPosition.X;
            newSpawn.z = (int)parent.serverAPI.World.DefaultSpawnPosition.Z;
            if (spawnAssignType == SpawnAssignType.Random)
            {
                int totalUnusedSP = unusedSP.Count;
                // Next(n) returns 0 to n-1, a position in the unused list rather than an index
                // value.
                int randomSpawnPoint = parent.serverAPI.World.Rand.Next(totalUnusedSP);
                int usedSPValue = unusedSP[randomSpawnPoint];
                // Index 7 with 5 rows: 7/5 = 1, so east, x + 5000 at loop 0 with 10000 spacing;
                // row 7%5 = 2, so z gets -20000 + 20000 = 0 relative to the default spawn.
                if (usedSPValue / rows == 0)
                {
                    newSpawn.x += (0 - (int)((0.5+loop) * disBetweenSpawns));
                }
                else
                {
                    newSpawn.x += (int)((0.5+loop) * disBetweenSpawns);
                }
                newSpawn.z += (offset + ((usedSPValue % rows) * disBetweenSpawns));

                if (spawnDeviation != 0)
                {
                    int randomX = 0;
                    int randomZ = 0;
                    // Next(2d+1)-d gives a shift from -d to d inclusive; with 1000 that is -1000
                    // to 1000 on each axis.
                    randomX = parent.serverAPI.World.Rand.Next(spawnDeviation * 2 + 1) - spawnDeviation;
                    randomZ = parent.serverAPI.World.Rand.Next(spawnDeviation * 2 + 1) - spawnDeviation;
                    newSpawn.x += randomX;
                    newSpawn.z += randomZ;
                }

                // store spawn point
                usedSP.Add(usedSPValue);
                unusedSP.Remove(usedSPValue);

                parent.Mod.Logger.VerboseDebug(String.Format("ScatterSpawn: New spawn point created ({0}, {1}) {2} of {3} used.", newSpawn.x, newSpawn.z, usedSP.Count, rows * 2));
                // Refills once at most rows points remain; with 10 points the fifth pick starts
                // loop 1, where columns sit 1.5 spacings out. usedSP is emptied as well, so the
                // saved list then holds only picks from the new loop.
                if (unusedSP.Count <= rows)
                {
                    loop = loop + 1;
                    unusedSP.Clear();
                    for (int i = 0; i < rows * 2; i++)
                    {
                        unusedSP.Add(i);
                    }
                    usedSP.Clear();
                    parent.Mod.Logger.VerboseDebug(String.Format("ScatterSpawn: Half spawn points used, creating more and starting loop {0}.", loop));
                }
            }
            parent.serverAPI.WorldManager.SaveGame.StoreData("PeldeDex-SS-UsedSP", usedSP.ToArray());
            parent.serverAPI.WorldManager.SaveGame.StoreData("PeldeDex-SS-Loop", loop);
            return newSpawn;
        }

        internal void AssignPlayerSpawnPoint(IServerPlayer player)
        {
            PlayerSpawnPos newSpawn;
            // Only players without a stored custom spawn get one; a stored point is kept on later
            // calls.
            if (player.GetModData<PlayerSpawnPos>("PeldeDex-SS-CustomSpawn") == null)
            {
                newSpawn = GetSpawnPoint();
                player.SetModData("PeldeDex-SS-CustomSpawn", newSpawn);
                // if spawnRadius acutally exists, then modify location
                int spawnRadius = parent.serverAPI.World.Config.GetAsInt("spawnRadius", 0);
                if (spawnRadius > 0)
                {
                    newSpawn.x += parent.serverAPI.World.Rand.Next(spawnRadius + 1);
                    newSpawn.z += parent.serverAPI.World.Rand.Next(spawnRadius + 1);
                }

                // load chunks, do y value, make sure player is not spawning in void on new worlds. then teleport
                parent.serverAPI.WorldManager.LoadChunkColumnPriority(newSpawn.x / 32, newSpawn.z / 32, new ChunkLoadOptions
                {
                    OnLoaded = delegate ()
                    {
                        int? surfacePosY = parent.serverAPI.WorldManager.GetSurfacePosY(newSpawn.x, newSpawn.z);
                        if (surfacePosY != null)
                        {
                            newSpawn.y = surfacePosY;
                            player.SetModData("PeldeDex-SS-CustomSpawn", newSpawn);
                            parent.Mod.Logger.VerboseDebug(String.Format("ScatterSpawn: Assigned {0} custom spawn of ({1}, {2}, {3}), teleporting player to it.", player.PlayerName, newSpawn.x, newSpawn.y, newSpawn.z));
                            // Adding 0.5 centres the player on the block, and y + 1 stands them on
                            // top of the surface block.
                            player.Entity.TeleportToDouble(newSpawn.x + 0.5, (int)newSpawn.y + 1, newSpawn.z + 0.5);
                        }
                        else
                        {
                            parent.Mod.Logger.Error(String.Format("ScatterSpawn: Attempted to find a surface y pos for {0} spawn point but failed!", player.PlayerName));
                            player.SendIngameError("ingameerror-spawnerror", "Unable to find ground at your assigned spawn point, you may not of spawned near your spawn point.");
                        }
                    }
                });
            }
        }
    }


    [HarmonyPatch(typeof(ServerMain), "GetSpawnPosition")]
    [HarmonyPatchCategory("ScatterSpawn")]
    public class DefaultSpawnOverride
    {
        public static void Postfix(
            string playerUID, bool onlyGlobalDefaultSpawn, ref FuzzyEntityPos __result,
            ServerMain __instance, SaveGame ___SaveGameData)
        {
            ServerPlayer player = (__instance.PlayerByUid(playerUID) as ServerPlayer);
            bool coordToPlayerSpawn = ___SaveGameData.GetData("PeldeDex-SS-coordToPlayerSpawn", false);
            // Acts only when the server fell back to the map middle, compared at block centre, and
            // the call was not limited to the global default or CoordinatesToPlayerSpawn is on.
            // The three underscores are Harmony's way of injecting the private SaveGameData field.
            if ((!onlyGlobalDefaultSpawn || coordToPlayerSpawn) && __result.X == __instance.mapMiddleSpawnPos.x + 0.5 && __result.Z == __instance.mapMiddleSpawnPos.z + 0.5)
            {
                PlayerSpawnPos customSpawn = player.GetModData<PlayerSpawnPos>("PeldeDex-SS-CustomSpawn");
                if (customSpawn != null)
                {
                    // EntityPosFromSpawnPos is non-public, so it is reached through reflection; if
                    // it is not found, the original result stays.
                    MethodInfo methodInfo = typeof(ServerMain).GetMethod("EntityPosFromSpawnPos", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (methodInfo != null)
                    {
                        FuzzyEntityPos customSpawnPos = (FuzzyEntityPos)methodInfo.Invoke(__instance, new object[]
                        {
                                    customSpawn
                        });
                        ServerMain.Logger.Debug(String.Format("[welterix] ServerMain.GetSpawnPosition returned mapMiddleSpawnPos, returning {0}'s custom spawn point ({1}, {2}, {3}) instead.",
                            player.PlayerName, customSpawnPos.X, customSpawnPos.Y, customSpawnPos.Z));
                        __result.SetPos(customSpawnPos.XYZ);
                    }
                }
            }
        }
    }
}
