/*
 * Builds the main guild dialog and rebuilds its whole layout from scratch on every change instead
 * of updating single elements. Compose clears all composers and draws the title bar and the four
 * tab buttons. It then passes the content area to one tab builder, chosen by _activeTab, adds an
 * optional status line and writes the typed text back into the new input boxes. Each tab reads
 * MyGuild or MyInvites from the owning GuildClientSystem and turns button presses into that
 * system's Send calls. Compose runs when the dialog opens, on a tab switch, on a new status
 * message and, while the dialog is open, whenever the system reports a new snapshot.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ShadowGuilds
{
    /// <summary>
    /// Full-featured guild GUI. Opened via the hotkey "guildsreborn_open".
    /// Tabs: Overview | Members | Claims | Invites
    /// </summary>
    public class GuildGui : GuiDialog
    {
        // ---- owning system ----
        private readonly GuildClientSystem _sys;

        // ---- tab state ----
        private int _activeTab = 0;
        /// <summary>
        /// Text for the line at the bottom of the dialog, drawn red when _statusError is set and
        /// green otherwise. It is cleared on every tab switch.
        /// </summary>
        private string _statusMsg = "";
        private bool _statusError = false;

        // ---- text inputs ----
        private string _newGuildName = "";
        /// <summary>
        /// These fields mirror what the player typed. Each Compose discards the old boxes along
        /// with their contents, so the fields are the only copy.
        /// </summary>
        private string _newGuildTag = "";
        private string _invitePlayerName = "";
        private string _chatMsg = "";

        // ---- hotkey toggle key string ----
        public override string ToggleKeyCombinationCode => null; // handled via ClientSystem hotkey

        public GuildGui(ICoreClientAPI capi, GuildClientSystem sys) : base(capi)
        {
            _sys = sys;
        }

        public void OnStateChanged()
        {
            // No rebuild happens while the dialog is closed, because OnGuiOpened composes afresh
            // anyway.
            if (IsOpened()) Compose();
        }

        public override void OnGuiOpened()
        {
            // Every opening starts on the Overview tab.
            _activeTab = 0;
            Compose();
        }

        // ---- compose UI ----
        private void Compose()
        {
            // Removes the previous layout so each call starts from an empty dialog.
            Composers.ClearComposers();

            // With these sizes the tab row sits at y 40 and the content area starts at 74. The
            // content area is 396 high (500 − 74 − 30), so list rows stop near y 450 and the
            // status line at 470 stays clear.
            double dialogW = 500;
            double dialogH = 500;
            double pad = 10;

            var dialogBounds = ElementBounds.Fixed(EnumDialogArea.CenterMiddle, 0, 0, dialogW, dialogH);

            // Outer background
            var bgBounds = ElementBounds.Fill.WithFixedPadding(pad);
            bgBounds.BothSizing = ElementSizing.Fixed;

            var composer = capi.Gui
                .CreateCompo("shadowguilds_main", dialogBounds)
                .AddShadedDialogBG(bgBounds, true, 5.0, 0.75f)
                .AddDialogTitleBar("Shadow Guilds", () => OnTitleBarClose());

            // ---- Tab buttons row ----
            double tabY = pad + 30;
            string[] tabNames = { "Overview", "Members", "Claims", "Invites" };
            for (int i = 0; i < tabNames.Length; i++)
            {
                // Each button's lambda needs its own copy of the index. A for-loop variable is
                // shared across iterations, so capturing i directly would give every button the
                // final value, 4.
                int captured = i;
                // Buttons are 105 wide on a 110 step, which puts them at x 10, 120, 230 and 340.
                var tabBounds = ElementBounds.Fixed(pad + i * 110, tabY, 105, 24);
                // The active tab is marked with square brackets around its label.
                if (i == _activeTab)
                    composer.AddSmallButton("[" + tabNames[i] + "]", () => { SwitchTab(captured); return true; }, tabBounds);
                else
                    composer.AddSmallButton(tabNames[i], () => { SwitchTab(captured); return true; }, tabBounds);
            }

            double contentY = tabY + 34;
            double contentH = dialogH - contentY - pad * 3; // leave room for status bar

            switch (_activeTab)
            {
                case 0: ComposeOverviewTab(composer, pad, contentY, dialogW, contentH); break;
                case 1: ComposeMembersTab(composer, pad, contentY, dialogW, contentH); break;
                case 2: ComposeClaimsTab(composer, pad, contentY, dialogW, contentH); break;
                case 3: ComposeInvitesTab(composer, pad, contentY, dialogW, contentH); break;
            }

            // Status message bar at the bottom
            if (!string.IsNullOrEmpty(_statusMsg))
            {
                var statusBounds = ElementBounds.Fixed(pad, dialogH - 30, dialogW - pad * 2, 20);
                var sc = _statusError ? CairoFont.WhiteSmallText().WithColor(new double[] { 1.0, 0.4, 0.4, 1.0 })
                                      : CairoFont.WhiteSmallText().WithColor(new double[] { 0.4, 1.0, 0.4, 1.0 });
                composer.AddDynamicText(_statusMsg, sc, statusBounds, "statusmsg");
            }

            // Stored under the key "main", which the chat Send button looks up later to clear its
            // box.
            Composers["main"] = composer.Compose(true);
            // The rebuilt boxes start empty, so they are given back the text kept in the fields.
            Composers["main"].GetTextInput("newguildname")?.SetValue(_newGuildName, false);
            Composers["main"].GetTextInput("newguildtag")?.SetValue(_newGuildTag, false);
            Composers["main"].GetTextInput("invitename")?.SetValue(_invitePlayerName, false);
            Composers["main"].GetTextInput("chatinput")?.SetValue(_chatMsg, false);
        }

        // -----------------------------------------------------------------
        // TAB: Overview
        private void ComposeOverviewTab(GuiComposer c, double pad, double y, double w, double h)
        {
            // Without a guild the tab offers guild creation; with one it shows the guild's
            // details, chat, and the leave and disband actions.
            if (_sys.MyGuild == null)
            {
                c.AddStaticText("You are not in a guild.", CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(pad, y, w - pad * 2, 20));
                y += 30;

                c.AddStaticText("Create a new guild:", CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(pad, y, w - pad * 2, 20));
                y += 24;

                c.AddStaticText("Name:", CairoFont.WhiteSmallText(), ElementBounds.Fixed(pad, y, 60, 20));
                c.AddTextInput(ElementBounds.Fixed(pad + 65, y - 2, 200, 24), txt => _newGuildName = txt,
                    CairoFont.WhiteSmallText(), "newguildname");
                y += 30;

                c.AddStaticText("Tag:", CairoFont.WhiteSmallText(), ElementBounds.Fixed(pad, y, 60, 20));
                c.AddTextInput(ElementBounds.Fixed(pad + 65, y - 2, 80, 24), txt => _newGuildTag = txt,
                    CairoFont.WhiteSmallText(), "newguildtag");
                y += 36;

                c.AddSmallButton("Create Guild", () =>
                {
                    // The name and tag are sent as typed, even when empty; nothing here checks
                    // them.
                    _sys.SendCreateGuild(_newGuildName, _newGuildTag);
                    // Clearing the fields makes the next rebuild show empty boxes, for instance
                    // when the server's reply snapshot arrives.
                    _newGuildName = "";
                    _newGuildTag = "";
                    return true;
                }, ElementBounds.Fixed(pad, y, 120, 24));
            }
            else
            {
                var g = _sys.MyGuild;
                c.AddStaticText($"Guild: {g.Name} [{g.Tag}]", CairoFont.WhiteMediumText(),
                    ElementBounds.Fixed(pad, y, w - pad * 2, 24));
                y += 30;

                // The numeric role is shown by its enum name. A number with no matching member
                // prints as the number itself.
                string roleStr = ((GuildRoleLevel)g.MyRole).ToString();
                c.AddStaticText($"Your rank: {roleStr}", CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(pad, y, w - pad * 2, 20));
                y += 28;

                c.AddStaticText($"Members: {g.Members.Count}  |  Claims: {g.Claims.Count} chunks",
                    CairoFont.WhiteSmallText(), ElementBounds.Fixed(pad, y, w - pad * 2, 20));
                y += 40;

                // Guild chat input
                c.AddStaticText("Guild Chat:", CairoFont.WhiteSmallText(), ElementBounds.Fixed(pad, y, w - pad * 2, 20));
                y += 24;
                c.AddTextInput(ElementBounds.Fixed(pad, y - 2, w - pad * 2 - 80, 24), txt => _chatMsg = txt,
                    CairoFont.WhiteSmallText(), "chatinput");
                c.AddSmallButton("Send", () =>
                {
                    // Blank or whitespace-only messages are not sent.
                    if (!string.IsNullOrWhiteSpace(_chatMsg))
                    {
                        _sys.SendGuildChat(_chatMsg);
                        _chatMsg = "";
                        if (Composers.ContainsKey("main"))
                        {
                            var input = Composers["main"].GetTextInput("chatinput");
                            // Sending chat does not trigger a rebuild, so the box is emptied
                            // directly here.
                            input?.SetValue("", true);
                        }
                    }
                    return true;
                }, ElementBounds.Fixed(w - pad - 75, y - 2, 70, 24));
                y += 50;

                // Leave guild
                c.AddSmallButton("Leave Guild", () => { _sys.SendLeaveGuild(); return true; },
                    ElementBounds.Fixed(pad, y, 110, 24));
                y += 36;

                // Disband (leader only)
                if (g.MyRole == (int)GuildRoleLevel.Founder)
                {
                    // Placed 36 units higher, which undoes the step after Leave Guild, so it sits
                    // to the right of Leave Guild on the same row.
                    c.AddSmallButton("Disband Guild", () => { _sys.SendDisbandGuild(); return true; },
                        ElementBounds.Fixed(pad + 120, y - 36, 120, 24));
                }
            }
        }

        // -----------------------------------------------------------------
        // TAB: Members
        private void ComposeMembersTab(GuiComposer c, double pad, double y, double w, double h)
        {
            // A row starts only where it still ends inside the content area, which starts at y.
            double bottom = y + h - 20;
            if (_sys.MyGuild == null)
            {
                c.AddStaticText("You are not in a guild.", CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(pad, y, w - pad * 2, 20));
                return;
            }

            var g = _sys.MyGuild;

            // Invite player
            if (g.MyRole >= (int)GuildRoleLevel.Officer)
            {
                // Only Officer rank or higher sees the invite controls. These comparisons treat a
                // larger role number as a higher rank.
                c.AddStaticText("Invite player by name:", CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(pad, y, w - pad * 2, 20));
                y += 24;
                c.AddTextInput(ElementBounds.Fixed(pad, y - 2, 200, 24), txt => _invitePlayerName = txt,
                    CairoFont.WhiteSmallText(), "invitename");
                c.AddSmallButton("Invite", () =>
                {
                    if (!string.IsNullOrWhiteSpace(_invitePlayerName))
                    {
                        // The trimmed name is matched case-insensitively against players who are
                        // online right now, so an offline player cannot be invited from here. The
                        // request then carries the player's UID and exact in-game name.
                        var player = capi.World.AllOnlinePlayers
                            .FirstOrDefault(p => p.PlayerName.Equals(_invitePlayerName.Trim(),
                                StringComparison.OrdinalIgnoreCase));
                        if (player == null)
                            ShowStatus($"Player '{_invitePlayerName}' not found online.", true);
                        else
                            _sys.SendInvite(player.PlayerUID, player.PlayerName);
                        _invitePlayerName = "";
                    }
                    return true;
                }, ElementBounds.Fixed(pad + 210, y - 2, 70, 24));
                y += 36;
            }

            // Member list
            c.AddStaticText("Members:", CairoFont.WhiteSmallText(), ElementBounds.Fixed(pad, y, w - pad * 2, 20));
            y += 24;

            // Highest rank first, because the sort is descending on the role number.
            foreach (var member in g.Members.OrderByDescending(m => m.Role))
            {
                string roleName = ((GuildRoleLevel)member.Role).ToString();
                // Compared by UID so the player's own row never gets Kick, Promote or Demote
                // buttons.
                bool isMe = member.Uid == capi.World.Player.PlayerUID;
                string row = $"{member.Name}  —  {roleName}";
                c.AddStaticText(row, CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(pad, y, w - pad * 2 - 200, 20));

                // Kick appears only for Officers or above, never on the player's own row, and only
                // next to members of strictly lower rank. For example, an Officer sees Kick on
                // Members but not on other Officers or on the Founder.
                if (g.MyRole >= (int)GuildRoleLevel.Officer && !isMe && member.Role < g.MyRole)
                {
                    string mUid = member.Uid;
                    string mName = member.Name;
                    c.AddSmallButton("Kick", () => { _sys.SendKickMember(mUid, mName); return true; },
                        ElementBounds.Fixed(w - pad - 140, y - 2, 60, 20));
                }

                if (g.MyRole == (int)GuildRoleLevel.Founder && !isMe)
                {
                    string mUid = member.Uid;
                    string mName = member.Name;
                    // The Founder toggles rank: a Member becomes an Officer (Promote), and anyone
                    // else becomes a Member (Demote).
                    int nextRole = member.Role == (int)GuildRoleLevel.Member
                        ? (int)GuildRoleLevel.Officer
                        : (int)GuildRoleLevel.Member;
                    string action = member.Role == (int)GuildRoleLevel.Member ? "Promote" : "Demote";
                    c.AddSmallButton(action, () =>
                    {
                        _sys.SendPromoteMember(mUid, mName, nextRole);
                        return true;
                    }, ElementBounds.Fixed(w - pad - 75, y - 2, 70, 20));
                }

                y += 26;
                // Rows step by 26, so with the default sizes the last row drawn starts at or
                // before y 450. Members past that point are not listed.
                if (y > bottom) { break; } // clip rendering
            }
        }

        // -----------------------------------------------------------------
        // TAB: Claims
        private void ComposeClaimsTab(GuiComposer c, double pad, double y, double w, double h)
        {
            // A row starts only where it still ends inside the content area, which starts at y.
            double bottom = y + h - 20;
            if (_sys.MyGuild == null)
            {
                c.AddStaticText("You are not in a guild.", CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(pad, y, w - pad * 2, 20));
                return;
            }

            var g = _sys.MyGuild;

            if (g.MyRole >= (int)GuildRoleLevel.Officer)
            {
                // Only Officer rank or higher sees the claim controls.
                c.AddStaticText("Claim your current chunk:", CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(pad, y, w - pad * 2, 20));
                y += 24;

                c.AddSmallButton("Claim Current Chunk", () =>
                {
                    // If the player entity or its position is missing, the press does nothing.
                    var pos = capi.World.Player.Entity?.Pos;
                    if (pos != null)
                    {
                        // Dividing the block coordinate by 32 and flooring gives the chunk index.
                        // Flooring keeps negative coordinates correct: X = 70 gives 2, and X = -5
                        // gives -1, where a plain int cast would give 0.
                        int cx = (int)Math.Floor(pos.X / 32);
                        int cz = (int)Math.Floor(pos.Z / 32);
                        _sys.SendClaimChunk(cx, cz);
                    }
                    return true;
                }, ElementBounds.Fixed(pad, y, 170, 24));

                c.AddSmallButton("Unclaim Current Chunk", () =>
                {
                    var pos = capi.World.Player.Entity?.Pos;
                    if (pos != null)
                    {
                        int cx = (int)Math.Floor(pos.X / 32);
                        int cz = (int)Math.Floor(pos.Z / 32);
                        _sys.SendUnclaimChunk(cx, cz);
                    }
                    return true;
                }, ElementBounds.Fixed(pad + 180, y, 180, 24));

                y += 36;
            }

            c.AddStaticText($"Claimed chunks ({g.Claims.Count}):", CairoFont.WhiteSmallText(),
                ElementBounds.Fixed(pad, y, w - pad * 2, 20));
            y += 24;

            foreach (var claim in g.Claims)
            {
                c.AddStaticText($"  Chunk ({claim.ChunkX}, {claim.ChunkZ})", CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(pad, y, w - pad * 2, 20));
                y += 22;
                if (y > bottom) break;
            }

            // The loop drew nothing, so this text lands directly below the heading.
            if (g.Claims.Count == 0)
                c.AddStaticText("  No chunks claimed yet.",
                    CairoFont.WhiteSmallText().WithColor(new double[] { 0.6, 0.6, 0.6, 1.0 }),
                    ElementBounds.Fixed(pad, y, w - pad * 2, 20));
        }

        // -----------------------------------------------------------------
        // TAB: Invites
        private void ComposeInvitesTab(GuiComposer c, double pad, double y, double w, double h)
        {
            // A row starts only where it still ends inside the content area, which starts at y.
            double bottom = y + h - 20;
            // This list comes from the last snapshot, not from the HUD popups, so dismissing a
            // popup does not remove the invite here.
            var invites = _sys.MyInvites;
            if (invites == null || invites.Count == 0)
            {
                c.AddStaticText("No pending guild invites.", CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(pad, y, w - pad * 2, 20));
                return;
            }

            c.AddStaticText("Pending Invites:", CairoFont.WhiteSmallText(),
                ElementBounds.Fixed(pad, y, w - pad * 2, 20));
            y += 28;

            foreach (var inv in invites)
            {
                c.AddStaticText($"{inv.GuildName}  (from {inv.InviterName})", CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(pad, y, w - pad * 2 - 160, 20));

                int gid = inv.GuildId;
                // Accept and Decline only send the request. The row stays until the next snapshot
                // from the server changes MyInvites.
                c.AddSmallButton("Accept", () => { _sys.SendAcceptInvite(gid); return true; },
                    ElementBounds.Fixed(w - pad - 155, y - 2, 70, 22));
                c.AddSmallButton("Decline", () => { _sys.SendDeclineInvite(gid); return true; },
                    ElementBounds.Fixed(w - pad - 80, y - 2, 70, 22));

                y += 30;
                if (y > bottom) break;
            }
        }

        // -----------------------------------------------------------------
        private void SwitchTab(int tab)
        {
            _activeTab = tab;
            // Any status message is dropped when the tab changes.
            _statusMsg = "";
            Compose();
        }

        public void ShowStatus(string msg, bool error = false)
        {
            _statusMsg = msg;
            _statusError = error;
            // When the dialog is closed, the message waits and appears on the next Compose, unless
            // a tab switch clears it first.
            if (IsOpened()) Compose();
        }

        private void OnTitleBarClose()
        {
            TryClose();
        }

        /// <summary>
        /// Keeps the mouse cursor free for clicking while the dialog is open.
        /// </summary>
        public override bool DisableMouseGrab => true;
        public override bool PrefersUngrabbedMouse => true;
    }
}
