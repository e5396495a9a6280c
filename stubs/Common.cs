// Stand-in for the game's common API: only the types and members that the two mods use, written
// from their callers.
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server, Client, Universal }

    public class ModInfo
    {
        public string ModID { get; set; } = "";
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public EnumAppSide Side { get; set; } = EnumAppSide.Universal;
    }

    public class Mod
    {
        public ModInfo Info { get; internal set; }
        public ILogger Logger { get; internal set; }
    }

    /// <summary>
    /// One instance per side: the server makes one, and each player's client makes its own.
    /// </summary>
    public abstract class ModSystem
    {
        public Mod Mod { get; internal set; }

        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual void StartServerSide(Vintagestory.API.Server.ICoreServerAPI api) { }
        public virtual void StartClientSide(Vintagestory.API.Client.ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ILogger
    {
        void Debug(string format, params object[] args);
        void VerboseDebug(string format, params object[] args);
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
        void Error(Exception e);
    }

    public interface ICoreAPI
    {
        ILogger Logger { get; }
        /// <summary>
        /// Null when the file does not exist; a file that is not valid JSON throws.
        /// </summary>
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T config, string filename);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        /// <summary>
        /// The player's stored mod data, readable wherever only an IPlayer is at hand.
        /// </summary>
        Vintagestory.Server.ServerPlayer WorldData { get; }
    }

    public class EntityPlayer
    {
        public EntityPos Pos { get; } = new EntityPos();
        public bool Alive { get; set; } = true;

        public void TeleportToDouble(double x, double y, double z) => Pos.SetPos((x, y, z));
    }

    /// <summary>
    /// "domain:path"; a code without a domain is in the domain "game".
    /// </summary>
    public class AssetLocation
    {
        public string Domain { get; }
        public string Path { get; }

        public AssetLocation(string code)
        {
            int colon = code.IndexOf(':');
            Domain = colon < 0 ? "game" : code.Substring(0, colon);
            Path = code.Substring(colon + 1);
        }

        public override string ToString() => Domain + ":" + Path;
    }

    public class Item
    {
        public AssetLocation Code { get; set; }
    }

    public class Block
    {
        public AssetLocation Code { get; set; }
    }

    public class ItemStack
    {
        public AssetLocation Code { get; }
        public int StackSize { get; }

        public ItemStack(Item item, int stacksize) { Code = item.Code; StackSize = stacksize; }
        public ItemStack(Block block, int stacksize) { Code = block.Code; StackSize = stacksize; }

        public override string ToString() => StackSize + "x " + Code;
    }

    public enum EnumChatType { CommandSuccess, CommandError }

    public enum EnumEntityAction { Forward, Backward, Left, Right, Up, Down, Sprint, LeftMouseDown, RightMouseDown, Glide }

    public enum EnumHandling { PassThrough }

    public delegate void EntityActionDelegate(EnumEntityAction action, bool on, ref EnumHandling handled);

    public class DamageSource { }

    /// <summary>
    /// A block position; y is null where the ground height is not known yet.
    /// </summary>
    public class PlayerSpawnPos
    {
        public int x;
        public int? y;
        public int z;
    }

    public class ChunkLoadOptions
    {
        public Action OnLoaded;
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public (double X, double Y, double Z) XYZ => (X, Y, Z);

        public void SetPos((double X, double Y, double Z) pos) => (X, Y, Z) = pos;
    }

    public class FuzzyEntityPos : EntityPos { }
}

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public const int GeneralChatGroup = 0;
    }
}

namespace Vintagestory.API.Util
{
    using Vintagestory.API.Common;

    public static class EnumAppSideExtensions
    {
        public static bool IsServer(this EnumAppSide side) => side == EnumAppSide.Server;
    }
}
