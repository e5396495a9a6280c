/*
 * Defines the settings tree: one section per feature, each with an Enabled switch that defaults to
 * off and a Settings object whose field initializers supply the defaults.
 */
namespace WelteRix
{
    class Config
    {
        public SIConfig StartingInventory = new SIConfig();
        public RPConfig RespawnProtection = new RPConfig();
        public SSConfig ScatterSpawn = new SSConfig();
        public ABConfig AutoBackup = new ABConfig();
    }
    class SIConfig
    {
        public bool Enabled = false;
        public SISettings Settings = new SISettings();
    }
    class SISettings
    {
        public bool GiveOnCreate = true;
        public SIItem[] Items = new SIItem[] { new SIItem("game:gear-temporal", 1) };
        public bool GiveOnRespawn = false;
        public SIItem[] RespawnItems = null;
        public int RespawnItemTimeout = 120;
    }
    class SIItem
    {
        public string Code;
        public int Number = 1;
        public SIItem(string code, int number)
        {
            this.Code = code;
            this.Number = number;
        }
    }
    class RPConfig
    {
        public bool Enabled = false;
        public RPSettings Settings = new RPSettings();
    }
    class RPSettings
    {
        /// <summary>
        /// Seconds; RespawnProtection clamps it to at least 1 and multiplies it by 1000 for its
        /// timer.
        /// </summary>
        public int MaxProtectTime = 600;
    }
    class SSConfig
    {
        public bool Enabled = false;
        public SSSettings Settings = new SSSettings();
    }
    class SSSettings
    {
        public bool CoordinatesToPlayerSpawn = false;
        /// <summary>
        /// Z offsets from the default spawn: ScatterSpawn forces north below 0 and south above 0,
        /// and with these defaults and 10000 spacing builds 5 rows per column.
        /// </summary>
        public int MaxNorthLatitude = -20000;
        public int MaxSouthLatitude = 20000;
        public int DistanceBetweenSpawns = 10000;
        public int SpawnPointDeviation = 1000;
        public string SpawnPointAssignment = "Random";
    }
    class ABConfig
    {
        public bool Enabled = false;
        public ABSettings Settings = new ABSettings();
    }
    class ABSettings
    {
        /// <summary>
        /// AutoBackup replaces empty folder names and any count or time below 1.
        /// </summary>
        public string QuickBackupFolder = "ServerUtilitiesBackups";
        public string DailyBackupFolder = "ServerUtilitiesBackups";
        public int QuickBackupTime = 60;
        public int MaxQuickBackups = 6;
        public int MaxDailyBackups = 6;
    }
}
