/*
 * Harmony postfix that makes AI targeting report a player as not targetable while the player's
 * bubble mod-data flag, set by RespawnProtection, is true.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace WelteRix
{

    [HarmonyPatch(typeof(AiTaskBaseTargetable), "targetablePlayerMode")]
    [HarmonyPatchCategory("RespawnProtection")]
    public class ProtectionBubble
    {
        public static void Postfix(ref IPlayer player, ref bool __result)
        {
            if (player.WorldData.GetModData<bool>("PeldeDex-RP-ProtectionBubble", false))
            {
                __result = false;
            }
        }
    }
}
