/*
 * Shows a short stack of invite popups outside the main dialog. Each invite notification passed on
 * by GuildClientSystem becomes a popup with a 30-second lifetime, and a once-per-second tick
 * removes expired ones. Every change rebuilds all popups from the list. Accept and Decline send
 * the request through the owning system and drop the popup locally.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ShadowGuilds
{
    /// <summary>
    /// HUD overlay that shows incoming invite popups (stacked, at most three, auto-dismiss after 30s).
    /// </summary>
    public class GuildHud : HudElement
    {
        private readonly GuildClientSystem _sys;
        /// <summary>
        /// Handle of the one-second tick listener, kept so Dispose can unregister it.
        /// </summary>
        private long _tickId;

        // ---- invite popup ----
        private class InvitePopup
        {
            public string InviterName;
            public string GuildName;
            public int GuildId;
            public DateTime ExpiresAt;
        }

        private readonly List<InvitePopup> _popups = new List<InvitePopup>();

        public GuildHud(ICoreClientAPI capi, GuildClientSystem sys) : base(capi)
        {
            _sys = sys;
            // Runs every 1000 ms. Expiry is measured against the UTC wall clock, not game time.
            _tickId = capi.Event.RegisterGameTickListener(OnTick, 1000);
            // Opening immediately runs OnGuiOpened, which performs a first, empty Recompose.
            TryOpen();
        }

        public void ShowInvitePopup(PacketInviteNotification pkt)
        {
            // A repeat invite from the same guild replaces the old popup and restarts its 30
            // seconds instead of adding a duplicate.
            _popups.RemoveAll(p => p.GuildId == pkt.GuildId);
            _popups.Add(new InvitePopup
            {
                InviterName = pkt.InviterName,
                GuildName = pkt.GuildName,
                GuildId = pkt.GuildId,
                ExpiresAt = DateTime.UtcNow.AddSeconds(30)
            });

            if (IsOpened()) Recompose();
        }

        public void OnStateChanged()
        {
            if (IsOpened()) Recompose();
        }

        private void OnTick(float dt)
        {
            // RemoveAll returns how many popups it removed, so the HUD rebuilds only when
            // something actually expired.
            int removed = _popups.RemoveAll(p => DateTime.UtcNow > p.ExpiresAt);
            if (removed > 0 && IsOpened()) Recompose();
        }

        public override void OnGuiOpened()
        {
            Recompose();
        }

        private void Recompose()
        {
            Composers.ClearComposers();

            // Draw invite popups stacked downwards
            for (int i = 0; i < _popups.Count && i < 3; i++)
            {
                // Only the first three popups are drawn. Later ones wait in the list and move up
                // as earlier ones are dismissed or expire, while still counting down their own
                // expiry time.
                var popup = _popups[i];
                string key = "sgpopup-" + i;

                double w = 280;
                double h = 72;
                // Layout assumes a fixed 900-unit width, so x is 620, and the popups sit at y 100,
                // 180 and 260 (72 high plus an 8 gap).
                double screenW = 900;
                double x = screenW - w;
                double y = 100 + i * (h + 8);

                var bounds = ElementBounds.Fixed(x, y, w, h);

                int gid = popup.GuildId;

                Composers[key] = capi.Gui
                    .CreateCompo(key, bounds)
                    .AddShadedDialogBG(ElementBounds.Fill, true, 5.0, 0.75f)
                    .AddDynamicText(popup.InviterName + " invited you\nto join " + popup.GuildName,
                        CairoFont.WhiteSmallText(),
                        ElementBounds.Fixed(8, 6, w - 16, 34), key + "txt")
                    .AddSmallButton("Accept", () =>
                    {
                        _sys.SendAcceptInvite(gid);
                        // The popup is removed here right away, but MyInvites keeps the invite
                        // until the next snapshot.
                        _popups.RemoveAll(p => p.GuildId == gid);
                        Recompose();
                        return true;
                    }, ElementBounds.Fixed(8, 44, 85, 20))
                    .AddSmallButton("Decline", () =>
                    {
                        _sys.SendDeclineInvite(gid);
                        _popups.RemoveAll(p => p.GuildId == gid);
                        Recompose();
                        return true;
                    }, ElementBounds.Fixed(100, 44, 85, 20))
                    .Compose(true);
            }
        }

        /// <summary>
        /// The HUD never takes keyboard input or focus, so game controls keep working while popups
        /// are shown.
        /// </summary>
        public override bool ShouldReceiveKeyboardEvents() => false;
        public override bool Focusable => false;

        public override void Dispose()
        {
            capi.Event.UnregisterGameTickListener(_tickId);
            base.Dispose();
        }
    }
}
