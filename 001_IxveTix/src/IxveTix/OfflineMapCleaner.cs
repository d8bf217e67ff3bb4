/*
 * Checks the total size of the app's cache folder once a minute. At 100 MiB or more, it deletes
 * the oldest files by creation time until the cache is back to about 80 MiB. Start and Stop share
 * the isActive flag, and the first check runs one interval after Start.
 */
using IxveTix.Helpers;
using System.Linq;
using System.Threading.Tasks;

namespace IxveTix
{
    public class OfflineMapCleaner
    {
        private const long MaxCacheSize = 104857600;    // 100 mb
        /// <summary>
        /// Target size after a cleanup.
        /// </summary>
        private const long CleanCacheSize = 83886080;   // 80 mb

        private bool isActive;

        private string cacheDirPath;
        private System.TimeSpan timeInterval;

        public OfflineMapCleaner()
        {
            cacheDirPath = System.IO.Path.Combine(Microsoft.Maui.Controls.DependencyService.Get<IFileSaveLoad>().GetAppFolder(), "cache");

            timeInterval = System.TimeSpan.FromMinutes(1);
        }

        public void Start()
        {
            if (!isActive)
            {
                CleanTask();
            }
        }

        /// <summary>
        /// The loop sees the flag only when its current delay ends.
        /// </summary>
        public void Stop()
        {
            isActive = false;
        }

        /// <summary>
        /// Being async void, the loop returns control to Start at its first await and runs on its
        /// own.
        /// </summary>
        private async void CleanTask()
        {
            if (isActive)
            {
                return;
            }

            isActive = true;

            await Task.Delay(timeInterval);

            while (isActive)
            {
                long cacheSize = FileHelper.DirSize(cacheDirPath);

                if (cacheSize >= MaxCacheSize)
                {
                    var files = ListDirFiles(new System.IO.DirectoryInfo(cacheDirPath)).OrderBy(f => f.CreationTime).ToList();
                    // For example, a 110 MiB cache gives a target of 30 MiB, so the oldest files
                    // across all subfolders are deleted until their lengths add up to 31457280
                    // bytes.
                    long cleanSize = cacheSize - CleanCacheSize;
                    long cleanedSize = 0;
                    int count = 0;
                    foreach (var file in files)
                    {
                        // Length is read before Delete, so the deleted file's size is counted.
                        cleanedSize += file.Length;
                        file.Delete();
                        count++;
                        if (cleanedSize >= cleanSize)
                        {
                            break;
                        }
                    }
                }
                
                await Task.Delay(timeInterval);
            }
        }


        /// <summary>
        /// Recursively collects every file under directory, parents first; the directories themselves are
        /// never deleted.
        /// </summary>
        private static System.Collections.Generic.List<System.IO.FileInfo> ListDirFiles(System.IO.DirectoryInfo directory)
        {
            System.Collections.Generic.List<System.IO.FileInfo> res = new System.Collections.Generic.List<System.IO.FileInfo>();

            res.AddRange(directory.GetFiles());

            foreach (var dir in directory.GetDirectories())
            {
                res.AddRange(ListDirFiles(dir));
            }

            return res;
        }
    }
}
