using System.IO;

namespace pollingrateapplication
{
    /// <summary>
    /// Settings and state shared by MainWindow, MenuSetting and RawInput.RawMouse.
    /// </summary>
    public static class Common
    {
        // 0 tests mice, any other value keyboards.
        public static int devtype = 0;
        public static long freq;
        public static string testdevpath;
        public static bool isIxtelinDev;
        public static int targetpollingrate = 1000;
        public static int pollingratelow;
        public static int samplecount;
        // Sampling window in ms, so a window's packet count reads in Hz.
        public static int sampletime = 1000;
        public static bool logfile = false;
        public static StreamWriter logstream;
        public static string logfilepath;
        public static string rzprotocolpath;
    }
}
