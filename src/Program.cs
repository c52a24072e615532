/*
 * Copies activity and skin resources left in an older sibling version folder into the
 * application's roaming Resources folder. Main first resolves the roaming target, preferring a
 * logged-on user's profile found through WMI. It then locates the old version folder by parsing
 * "root_version" names beside the executable's folder. Each resource set is cloned recursively
 * only when its destination folder does not exist yet, and files are never overwritten. Every
 * exception is swallowed, so the program exits silently whether or not anything was copied.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CopyResources
{
    internal class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // 位置变了
                // 首先确定EasiNote 5的AppData目录
                string easinote5AppData = GetEasiNote5AppData();
                // 确定上一个版本ppt-next运行的目录
                string oldEasiNote5WorkingDir = GetOldEasiNote5WorkingDirectory();
                // An empty result means no other version folder with the same root name exists, so
                // nothing is copied.
                if (string.IsNullOrEmpty(oldEasiNote5WorkingDir) || !Directory.Exists(oldEasiNote5WorkingDir))
                {
                    // 找不到老版本的中间件
                    return;
                }
                // 旧的包目录
                string pptnextPackageDir = Path.Combine(oldEasiNote5WorkingDir, @"Main\.packages");
                // 当前(新的)资源路径
                string resourceDirectory = Path.Combine(easinote5AppData, @"Resources");

                // Falls back to the alternately spelled ".packeges" folder; if neither exists, the
                // Exists checks below skip both copies.
                if (!Directory.Exists(pptnextPackageDir))
                {
                    // for hpptnext ......
                    pptnextPackageDir = Path.Combine(oldEasiNote5WorkingDir, @"Main\.packeges");
                }

                // 课间活动
                string activityFromDir = Path.Combine(pptnextPackageDir, @"Activities");
                if (Directory.Exists(activityFromDir))
                {
                    string activityToDir = Path.Combine(resourceDirectory, @"Activity");
                    // Cloning only into a missing destination keeps resources already in the new
                    // location from being mixed with old ones.
                    if (!Directory.Exists(activityToDir))
                    {
                        CloneDirectory(activityFromDir, activityToDir);
                    }
                }

                // 皮肤
                string skinFromDir = Path.Combine(pptnextPackageDir, "Ban");
                if (Directory.Exists(skinFromDir))
                {
                    string skinToDir = Path.Combine(resourceDirectory, @"Theme\Ban");
                    if (!Directory.Exists(skinToDir))
                    {
                        CloneDirectory(skinFromDir, skinToDir);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the full path of the highest-versioned sibling folder that shares the current
        /// folder's root name, or an empty string.
        /// </summary>
        static string GetOldEasiNote5WorkingDirectory()
        {
            // 当前工作目录为 EasiNote5\Main_4.26.
            // 反着走，先取得EasiNote5目录，路由中根目录等于"PreloaderND.exe"所在目录或者PreloaderND.exe本身的目录
            string currentWorkDirectory = Directory.GetParent(Assembly.GetExecutingAssembly().Location)!.FullName;
            // The folder holding the executing assembly is taken as the current version folder,
            // and its parent as the folder holding all version folders.
            string rootDirectory = Directory.GetParent(currentWorkDirectory)!.FullName;
            // 取得版本号，与Preloader预热程序中代码获取版本的方式相同
            // 取得文件夹名称
            string dirName = new DirectoryInfo(currentWorkDirectory).Name;
            // 查询最后一个'_'字符位置，再分割版本号与根名称
            int underscoreIndex = dirName.LastIndexOf('_');
            if (underscoreIndex < 0)
            {
                return string.Empty;
            }
            // Splitting at the last underscore turns "Main_4.26" into version "4.26" and root
            // "Main".
            string version = dirName.Remove(0, underscoreIndex + 1);
            string root = dirName.Remove(underscoreIndex, dirName.Length - underscoreIndex);

            // Version.TryParse needs at least two numeric parts, so a name like "Main_5", or one
            // ending in an underscore, yields an empty result.
            if (Version.TryParse(version, out Version? compareVersion) && compareVersion is not null)
            {
                // 当前处于中间件安装状态，查询是否存在老版本中间件，规则：EasiNote5_4.26
                // 如还存在其他版本中间件，按降序排列，选择最大版本
                List<Version> versionList = new List<Version>();
                foreach (var dirInfo in new DirectoryInfo(rootDirectory).EnumerateDirectories())
                {
                    string otherDirName = dirInfo.Name;
                    int otherDirUnderscoreIndex = otherDirName.LastIndexOf('_');
                    // 具有相同的根目录
                    if (otherDirName.Contains(root) && otherDirUnderscoreIndex >= 0)
                    {
                        string otherVersion = otherDirName.Remove(0, otherDirUnderscoreIndex + 1);
                        string otherRoot = otherDirName.Remove(otherDirUnderscoreIndex, otherDirName.Length - otherDirUnderscoreIndex);
                        // 从文件夹中获取版本
                        if (
                            otherRoot == root &&
                            Version.TryParse(otherVersion, out Version? otherParsedVersion) &&
                            otherParsedVersion != null
                        )
                        {
                            // 与当前版本不相同
                            if (otherParsedVersion != compareVersion)
                            {
                                versionList.Add(otherParsedVersion);
                            }
                        }
                    }
                }


                if (versionList.Any())
                {
                    // The list is sorted ascending, so the last entry is the largest. For example,
                    // running from "Main_4.26" with siblings "Main_4.25" and "Main_5.2" gives
                    // [4.25, 5.2] and returns "<parent>\Main_5.2".
                    versionList.Sort();
                    // EasiNote5.
                    // EasiNote5_5.
                    // EasiNote5_5.1
                    // EasiNote5_5.2
                    // Main_4.26 -> EasiNote5_5.2
                    if (versionList.LastOrDefault() is Version bigestVersion)
                    {
                        // The folder name is rebuilt from Version.ToString, which prints only the
                        // parsed components.
                        string genDirName = $"{root}_{bigestVersion}";
                        return Path.Combine(rootDirectory, genDirName);
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the first profile's roaming folder that exists for a WMI-reported user,
        /// otherwise the current user's roaming folder; any exception also falls back to the
        /// current user.
        /// </summary>
        static string GetEasiNote5AppData()
        {
            try
            {
                var allUserNames = GetAllUserNames();

                // Candidate profiles are assumed to live under "<system drive>\Users\<name>".
                string systemDrive = Path.GetPathRoot(Environment.SystemDirectory)!;
                foreach (var userName in allUserNames)
                {
                    string appData = Path.Combine(Path.Combine(systemDrive, "Users", userName, @"AppData\Roaming"), @"Velsatec\EasiNote5");
                    if (Directory.Exists(appData))
                    {
                        return appData;
                    }
                }
                // use the current user's EasiNote5 roaming folder
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Velsatec\EasiNote5");
            }
            catch (Exception)
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Velsatec\EasiNote5");
            }
        }

        static IEnumerable<string> GetAllUserNames()
        {
            List<string> users = new List<string>();
            try
            {
                // Win32_ComputerSystem.UserName reports the console user as "DOMAIN\name". That
                // user can differ from the account running this process, for example when it runs
                // elevated or as a service.
                ObjectQuery query = new ObjectQuery("SELECT UserName FROM Win32_ComputerSystem");

                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

                using ManagementObjectCollection results = searcher.Get();
                foreach (ManagementBaseObject computerSystem in results)
                {
                    // XXX\UserName
                    var value = computerSystem["UserName"] as string;
                    // Each object is disposed after its property is read, releasing it during the
                    // loop.
                    computerSystem.Dispose();
                    if (!string.IsNullOrEmpty(value))
                    {
                        users.Add(value.Split('\\').Last());
                    }
                }
            }
            catch
            {
            }
            // After an exception, any names gathered so far are still returned. An empty list
            // makes the caller use the current user's folder.
            return users;
        }

        /// <summary>
        /// Recursively copies subfolders first, then files. Each call catches its own exceptions,
        /// so a failure ends only that folder's copy.
        /// </summary>
        static void CloneDirectory(string source, string dest)
        {
            try
            {
                if (!Directory.Exists(dest))
                {
                    Directory.CreateDirectory(dest);
                }
                foreach (var directory in Directory.GetDirectories(source))
                {
                    string? dirName = Path.GetFileName(directory);
                    if (dirName is not null)
                    {
                        string destDirName = Path.Combine(dest, dirName);
                        if (!Directory.Exists(destDirName))
                        {
                            Directory.CreateDirectory(destDirName);
                        }

                        // When dest is absolute, destDirName is rooted too, so Path.Combine
                        // returns destDirName unchanged and the recursion targets the matching
                        // subfolder.
                        CloneDirectory(directory, Path.Combine(dest, destDirName));
                    }
                }

                foreach (var file in Directory.GetFiles(source))
                {
                    // With overwrite set to false, an existing target file throws. The catch then
                    // skips the remaining files in this folder, while the caller carries on with
                    // its next subfolder.
                    File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), false);
                }
            }
            catch
            {
            }
        }
    }
}
