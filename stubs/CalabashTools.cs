// Stand-in for the outside CalabashTools library, which is not to be had here: only the members
// that src/ControlBLL.cs calls, written from how it calls them.
using System;
using System.IO;
using System.Text;
namespace CalabashTools
{
    public class Encrypt
    {
        /// <summary>
        /// Hands back the literal it is given: the literals in ControlBLL are plain text.
        /// </summary>
        public static string TEXT(string s)
        {
            return s;
        }
    }

    public class Common
    {
        /// <summary>
        /// Now as Unix time in whole seconds.
        /// </summary>
        public static long GetTimeStamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Now as "HH:mm:ss".
        /// </summary>
        public static string GetTimeHHMMSS()
        {
            return DateTime.Now.ToString("HH:mm:ss");
        }

        /// <summary>
        /// Appends the exception, with the time, to log/error.txt.
        /// </summary>
        public static void Log(Exception e)
        {
            Directory.CreateDirectory("log");
            File.AppendAllText(Path.Combine("log", "error.txt"), DateTime.Now + " " + e + "\r\n", Encoding.UTF8);
        }
    }
}
