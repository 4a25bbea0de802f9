using log4net;

#region LogManager
namespace Velneto.RISr2.Lib.LogWriter
{
    public class LogManager
    {
        // hands out log4net's logger of that name
        public static ILog GetCachedLogger(string name)
        {
            return log4net.LogManager.GetLogger(name);
        }
    }
}
#endregion LogManager
#region FolderHelper
namespace Velneto.RISr2.Lib.util
{
    public class FolderHelper
    {
        // set by OurCacheManager from the IgnoreRoamingCache app setting
        public static bool IgnoreRoaming = false;
    }
}
#endregion FolderHelper
