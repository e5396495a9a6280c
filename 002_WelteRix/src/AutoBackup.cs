/*
 * Zips the world save on a fixed interval into a quick backup folder. The first backup after the
 * UTC day of month changes goes into a daily folder instead, and each folder is trimmed to its
 * configured count. TryBackup does the cheap checks (save present, interval elapsed, enough free
 * space) and only raises a flag. OnSeparateThreadTick, polled on a separate thread, reads and
 * clears that flag under checkLock and runs DoBackup under backupLock. DoBackup copies the save,
 * compresses the copy, deletes it and prunes old archives, and ThreadDispose takes backupLock so
 * shutdown waits for a running backup.
 */
using System.IO.Compression;
using Vintagestory.API.Server;
using Vintagestory.API.Common;

namespace WelteRix
{
    internal class AutoBackup : IAsyncServerSystem
    {
        WelteRix parent;

        // options variables



        private string quickBackupDir;
        /// <summary>
        /// Both folders default to the same name; the -q- and -d- markers in archive names keep the
        /// two retention counts apart when they share a folder.
        /// </summary>
        private string dailyBackupDir;

        /// <summary>
        /// Minutes between quick backups, at least 1 after the constructor's clamp.
        /// </summary>
        private int quickBackupTime;
        private int maxQuick;
        private int maxDaily;

        private string saveFileName;
        private string saveFilePath;
        private string quickBackupPath;
        /// <summary>
        /// Temporary copy of the save, placed in the quick folder under the save's own file name;
        /// it exists only while DoBackup is between its copy and delete steps.
        /// </summary>
        private string backupFilePath;
        private string dailyBackupPath;
        /// <summary>
        /// Set when TryBackup's interval check passes, before the space check, so a refused or
        /// failed attempt still waits a full interval before the next try. DoBackup reads it for
        /// the archive timestamp and the daily test.
        /// </summary>
        private DateTime lastBackup;
        /// <summary>
        /// UTC day of month at the last daily decision; when lastBackup.Day differs from it, the
        /// next backup is made daily.
        /// </summary>
        private int currentDay;
        /// <summary>
        /// Static, so shared by every instance: checkLock guards triggerBackup, and backupLock is
        /// held for the whole of DoBackup.
        /// </summary>
        public static object checkLock = new();
        public static object backupLock = new();
        /// <summary>
        /// Handoff from TryBackup to the background tick; read and written only under checkLock.
        /// </summary>
        private bool triggerBackup;

        public AutoBackup(WelteRix parent, ABSettings settings)
        {
            this.parent = parent;
            quickBackupDir = settings.QuickBackupFolder;
            dailyBackupDir = settings.DailyBackupFolder;
            quickBackupTime = settings.QuickBackupTime;
            maxQuick = settings.MaxQuickBackups;
            maxDaily = settings.MaxDailyBackups;

            // Empty folder names and values below 1 fall back to usable values, so path building
            // and the count checks below never see them.
            if (quickBackupDir == "")
            {
                quickBackupDir = "ServerUtilitiesBackups";
            }
            if (dailyBackupDir == "")
            {
                dailyBackupDir = "ServerUtilitiesBackups";
            }
            if (quickBackupTime < 1)
            {
                quickBackupTime = 1;
            }
            if (maxQuick < 1)
            {
                maxQuick = 1;
            }
            if (maxDaily < 1)
            {
                maxDaily = 1;
            }


            quickBackupPath = Path.Combine(parent.serverAPI.DataBasePath, quickBackupDir);
            dailyBackupPath = Path.Combine(parent.serverAPI.DataBasePath, dailyBackupDir);
            // CurrentWorldName is used as the full path of the save file; only its file name part
            // names the copy and the archives.
            saveFileName = Path.GetFileName(parent.serverAPI.WorldManager.CurrentWorldName);
            saveFilePath = parent.serverAPI.WorldManager.CurrentWorldName;
            backupFilePath = Path.Combine(quickBackupPath, saveFileName);
            parent.Mod.Logger.VerboseDebug(String.Format("AutoBackup: quickBackupPath {0}", quickBackupPath));
            parent.Mod.Logger.VerboseDebug(String.Format("AutoBackup: dailyBackupPath {0}", dailyBackupPath));
            parent.Mod.Logger.VerboseDebug(String.Format("AutoBackup: saveFilePath {0}", saveFilePath));
            parent.Mod.Logger.VerboseDebug(String.Format("AutoBackup: backupFilePath {0}", backupFilePath));
            
            // CreateDirectory does nothing for a folder that already exists, which matters because
            // both paths may be the same folder.
            Directory.CreateDirectory(quickBackupPath);
            Directory.CreateDirectory(dailyBackupPath);

            // Starting the clock at load puts the first backup one full interval after startup,
            // e.g. about an hour later with the default 60 minutes.
            lastBackup = DateTime.UtcNow;
            currentDay = lastBackup.Day;
            triggerBackup = false;

            parent.Mod.Logger.Notification("AutoBackup enabled and loaded.");
        }

        public void TryBackup()
        {

            if (Path.Exists(saveFilePath))
            {
                if (DateTime.UtcNow >= lastBackup.AddMinutes(quickBackupTime))
                {
                    lastBackup = DateTime.UtcNow;
                    parent.Mod.Logger.Notification(String.Format("AutoBackup: Save file found ({0}), starting backup.", saveFilePath));
                    parent.serverAPI.BroadcastMessageToAllGroups("AutoBackup is starting a backup, this could cause some chunkloading lag.", EnumChatType.CommandSuccess, null);
                    
                    try
                    {
                        long saveFileSize = new FileInfo(saveFilePath).Length;
                        DriveInfo di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(quickBackupPath)));
                        
                        // Requires more than three times the save size free on the drive holding
                        // the quick folder; e.g. a 2 GB save needs over 6 GB available.
                        if (di.AvailableFreeSpace > saveFileSize * 3) // better safe than sorry
                        {
                            lock (checkLock)
                            {
                                // Only raises the flag; copying and compressing happen later on
                                // the background tick, not on the thread calling this method.
                                triggerBackup = true;
                            }
                        }
                        else
                        {
                            parent.Mod.Logger.Error("AutoBackup: Not creating backup due to low disk space.");
                            parent.serverAPI.BroadcastMessageToAllGroups("AutoBackup will not create any more backups due to low disk space, please report this to your server admin.", EnumChatType.CommandError, null);
                        }
                    }
                    catch (Exception e)
                    {
                        // This catch covers reading the file size and drive info; DoBackup runs
                        // from OnSeparateThreadTick, outside this try.
                        parent.Mod.Logger.Error("AutoBackup: Exception thrown during backup.");
                        parent.Mod.Logger.Error(e);
                        parent.serverAPI.BroadcastMessageToAllGroups("AutoBackup has encountered an error, please report this to your server admin.", EnumChatType.CommandError, null);
                    }
                }
            }
            else
            {
                parent.Mod.Logger.Warning(String.Format("AutoBackup: Save file location not found ({0}), can not do backups.", saveFilePath));
            }
        }
        private void DoBackup()
        {
            bool isDaily = false;
            string newBackupFile;
            string backupFriendlyName;
            string dateTimeFormat;

            // The first backup whose timestamp falls on a different UTC day of month than
            // currentDay becomes the daily one and moves currentDay forward; the remaining backups
            // of that day are quick.
            if (currentDay == lastBackup.Day)
            {
                parent.Mod.Logger.Debug("AutoBackup: Doing quick backup.");

                newBackupFile = Path.Combine(quickBackupPath, Path.GetFileNameWithoutExtension(saveFileName));
                backupFriendlyName = "-q-";
                dateTimeFormat = "yyyyMMddHHmm";
            }
            else
            {
                parent.Mod.Logger.Debug("AutoBackup: Doing daily backup.");

                currentDay = lastBackup.Day;
                isDaily = true;

                newBackupFile = Path.Combine(dailyBackupPath, Path.GetFileNameWithoutExtension(saveFileName));
                backupFriendlyName = "-d-";
                dateTimeFormat = "yyyyMMdd";
            }

            // For a save W.vcdbs a quick archive is W-q- plus a twelve-digit minute stamp and .zip
            // in the quick folder, a daily one W-d- plus an eight-digit day stamp in the daily
            // folder. These stamps sort chronologically as text, which the pruning below relies
            // on.
            string zipName = newBackupFile + backupFriendlyName + lastBackup.ToString(dateTimeFormat) + ".zip";

            parent.Mod.Logger.VerboseDebug("AutoBackup: Copying save file.");
            // The archive is built from this copy rather than from the live save file; true lets
            // it overwrite a leftover copy of the same name.
            File.Copy(saveFilePath, backupFilePath, true);
            parent.Mod.Logger.Notification(String.Format("AutoBackup: Compressing save file to {0}.", zipName));

            // Create mode opens a new archive file, so the stamped name must not already exist.
            using (ZipArchive archive = ZipFile.Open(zipName, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(backupFilePath, Path.GetFileName(backupFilePath));
            }

            File.Delete(backupFilePath);
            parent.Mod.Logger.Debug("AutoBackup: Backup created, save file copy removed.");

            // The count includes the archive just written. Over the limit, only the single
            // lexically smallest name, the oldest for one world, is deleted per backup; e.g.
            // maxQuick 6 with 7 archives leaves 6, while 9 archives leave 8 until later runs.
            List<string> quickdbfiles = new List<string>(Directory.GetFiles(quickBackupPath, "*-q-*", SearchOption.TopDirectoryOnly));
            int quickFileCount = quickdbfiles.Count;
            if (quickFileCount > maxQuick)
            {
                string oldestQuickBackup = quickdbfiles.OrderBy(file => file).First();
                parent.Mod.Logger.Debug(String.Format("AutoBackup: Quick backup file limit reached, removing oldest {0}.", oldestQuickBackup));
                if (File.Exists(oldestQuickBackup))
                {
                    try
                    {
                        File.Delete(oldestQuickBackup);
                        quickdbfiles.Remove(oldestQuickBackup);
                        quickFileCount--;
                    }
                    catch (Exception ex)
                    {
                        parent.Mod.Logger.Warning(String.Format("AutoBackup: Unable to delete oldest backup, {0}", ex.Message));
                    }
                }
            }

            // Daily pruning runs after every backup, quick or daily, with the same one-file rule.
            List<string> dailydbfiles = new List<string>(Directory.GetFiles(dailyBackupPath, "*-d-*", SearchOption.TopDirectoryOnly));
            int dailyFileCount = dailydbfiles.Count;
            if (dailyFileCount > maxDaily)
            {
                string oldestDailyBackup = dailydbfiles.OrderBy(file => file).First();
                parent.Mod.Logger.Debug(String.Format("AutoBackup: Daily backup file limit reached, removing oldest {0}.", oldestDailyBackup));
                if (File.Exists(oldestDailyBackup))
                {
                    try
                    {
                        File.Delete(oldestDailyBackup);
                        dailydbfiles.Remove(oldestDailyBackup);
                        dailyFileCount--;
                    }
                    catch (Exception ex)
                    {
                        parent.Mod.Logger.Warning(String.Format("AutoBackup: Unable to delete oldest backup, {0}", ex.Message));
                    }
                }
            }

            // debug info
            long backupQuickDBFileSizes = quickdbfiles.Sum(file => new FileInfo(file).Length);
            long backupDailyDBFileSizes = dailydbfiles.Sum(file => new FileInfo(file).Length);
            long backupDriveTotalFileSizes = backupQuickDBFileSizes + backupDailyDBFileSizes;
            DriveInfo backupDriveInfo = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(quickBackupPath)));
            long backupDriveAvailableSpace = backupDriveInfo.AvailableFreeSpace;

            string backupType = isDaily ? "Daily" : "Quick";
            long fileCount = isDaily ? dailyFileCount : quickFileCount;
            long fileSizes = isDaily ? backupDailyDBFileSizes : backupQuickDBFileSizes;
            // Integer division by 10^9 gives whole decimal gigabytes rounded down; 1.8 GB shows as
            // 1 and anything under 1 GB as 0.
            long gigaDivisor = 1000000000;

            parent.Mod.Logger.Notification(String.Format("AutoBackup: {0} backup complete, {1} backups using {2}GBs, of total {3}GBs. {4}GB free on drive.",
                backupType, fileCount, fileSizes / gigaDivisor, backupDriveTotalFileSizes / gigaDivisor, backupDriveAvailableSpace / gigaDivisor));
            parent.serverAPI.BroadcastMessageToAllGroups(
                String.Format( "AutoBackup has finished, {0}GB used on backups {1}GB free on drive.", backupDriveTotalFileSizes / gigaDivisor, backupDriveAvailableSpace / gigaDivisor) , 
                EnumChatType.CommandSuccess, null);
        }

        public int OffThreadInterval()
        {
            return 1000;
        }

        /// <summary>
        /// Polled every 1000 ms, so a requested backup starts within about a second. The flag is
        /// cleared when it is read, so a DoBackup that throws is not retried on the next tick.
        /// </summary>
        public void OnSeparateThreadTick()
        {
            bool shouldbackup = false;
            lock (checkLock)
            {
                shouldbackup = triggerBackup;
                triggerBackup = false;
            }
            if (shouldbackup)
            {
                // Held for the whole backup so ThreadDispose can wait on it.
                lock (backupLock)
                {
                    DoBackup();
                }

                lock (checkLock)
                {
                    triggerBackup = false;
                }
            }
        }

        public void ThreadDispose()
        {
            parent.Mod.Logger.Debug("AutoBackup: Waiting if backup is in progress before dispose.");
            // The empty body only waits: acquiring backupLock blocks until any running DoBackup
            // releases it, so disposal does not cut a backup short.
            lock (backupLock)
            { // wait for any backups to finish...
            }
        }
    }
}
