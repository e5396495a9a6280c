// Stand-in for the game's creature AI: only the check of whether a creature may target a player.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.Server;

namespace Vintagestory.GameContent
{
    public class AiTaskBaseTargetable
    {
        private readonly ServerMain server;

        public AiTaskBaseTargetable(ServerMain server)
        {
            this.server = server;
        }

        /// <summary>
        /// A creature may target a living player who is online.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool targetablePlayerMode(IPlayer player)
            => server.PlayerByUid(player.PlayerUID) != null && player.Entity.Alive;
    }
}
