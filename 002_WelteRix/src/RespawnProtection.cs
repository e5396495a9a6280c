/*
 * Gives a player a temporary protection flag that ProtectionBubble reads to keep AI from targeting
 * them. Each protected player gets a WatchedPlayer entry that ends the protection after
 * maxProtectTime seconds or on the first movement, mouse click or glide action, whichever comes
 * first. Both ways go through PopBubble, then DeactivateMagicBubble, which clears the flag, drops
 * the entry and tells the player.
 */
using Vintagestory.API.Server;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace WelteRix
{

    internal class RespawnProtection
    {
        public WelteRix parent;
        public int maxProtectTime;
        /// <summary>
        /// Active entries, at most one per player object; DeactivateMagicBubble is where entries
        /// leave.
        /// </summary>
        private List<WatchedPlayer> watchedPlayers;

        public RespawnProtection(WelteRix parent, RPSettings settings)
        {
            // get settings
            this.parent = parent;
            maxProtectTime = settings.MaxProtectTime;
            if (maxProtectTime < 1)
            {
                maxProtectTime = 1;
            }
            watchedPlayers = new List<WatchedPlayer>();
            parent.Mod.Logger.Notification("RespawnProtection enabled and loaded.");
        }

        internal void ActivateMagicBubble(IServerPlayer player)
        {
            bool alreadyProtected = false;
            // Matches by reference, so a player already in the list keeps the existing timer
            // rather than getting a second one.
            foreach (WatchedPlayer watchedPlayer in watchedPlayers)
            {
                if (watchedPlayer.player == player)
                {
                    alreadyProtected = true;
                    break;
                }
            }
            if (!alreadyProtected)
            {
                player.SetModData("PeldeDex-RP-ProtectionBubble", true);
                watchedPlayers.Add(new WatchedPlayer(this, player));
                player.SendMessage(GlobalConstants.GeneralChatGroup, "A bubble of protection surrounds you.", EnumChatType.CommandSuccess);
                parent.Mod.Logger.VerboseDebug(String.Format("RespawnProtection: Adding {0} to watch list, watching {1} players.", player.PlayerName, watchedPlayers.Count));
            }
        }

        internal void CheckMagicBubbleThenRemove(IServerPlayer player)
        {
            // The break right after PopBubble matters: PopBubble removes the entry from
            // watchedPlayers, and continuing the foreach over the changed list would throw. A
            // player not in the list is ignored.
            foreach (WatchedPlayer watchedPlayer in watchedPlayers)
            {
                if (watchedPlayer.player == player)
                {
                    watchedPlayer.PopBubble();
                    break;
                }
            }
        }

        internal void DeactivateMagicBubble(WatchedPlayer watchedPlayer)
        {
            // Clearing the flag is what restores normal AI targeting through the ProtectionBubble
            // patch.
            watchedPlayer.player.SetModData("PeldeDex-RP-ProtectionBubble", false);
            watchedPlayers.Remove(watchedPlayer);
            watchedPlayer.player.SendMessage(GlobalConstants.GeneralChatGroup, "Your bubble of protection pops.", EnumChatType.CommandSuccess);
            parent.Mod.Logger.VerboseDebug(String.Format("RespawnProtection: Removing {0} from watch list, watching {1} players.", watchedPlayer.player.PlayerName, watchedPlayers.Count));
        }
    }

    class WatchedPlayer 
    {
        private RespawnProtection rp;
        internal IServerPlayer player;
        private long timeoutCallback;

        public WatchedPlayer(RespawnProtection rp, IServerPlayer player)
        {
            this.rp = rp;
            this.player = player;
            // Each protected player gets its own handler and timer; both are removed in PopBubble,
            // so the entry doesn't fire twice.
            player.InWorldAction += this.Eyes;
            // The delay is maxProtectTime seconds in milliseconds, e.g. 600 gives 600000 ms; when
            // it fires the bubble pops even if the player never moved.
            timeoutCallback = rp.parent.serverAPI.Event.RegisterCallback(
                delegate (float someFloat) // what a mouthful
                {
                    PopBubble(); // yes I know this trivializes but I have to give some honor to the lambda callback overload every now and then
                },
            rp.maxProtectTime * 1000, true); // whole number in ms
        }

        internal void Eyes(EnumEntityAction action, bool on, ref EnumHandling handled)
        {
            // Any one of these actions ends protection, whether pressed or released since on is
            // not checked; other actions are ignored.
            if (action == EnumEntityAction.Forward || action == EnumEntityAction.Backward || action == EnumEntityAction.Left || action == EnumEntityAction.Right || action == EnumEntityAction.Up || action == EnumEntityAction.Down || action == EnumEntityAction.LeftMouseDown || action == EnumEntityAction.RightMouseDown || action == EnumEntityAction.Glide)
            {
                rp.parent.serverAPI.Event.UnregisterCallback(timeoutCallback);
                PopBubble();
            }
        }
        internal void PopBubble()
        {
            rp.parent.serverAPI.Event.UnregisterCallback(timeoutCallback);
            player.InWorldAction -= this.Eyes;
            rp.DeactivateMagicBubble(this);
        }
    }
}
