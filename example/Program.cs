using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using Zimu;
namespace Example
{
    /// <summary>
    /// Drives ControlBLL as the recognizer does: each key=value argument is a keyword, each line
    /// of standard input is appended, and after a display pass the caption that the overlay reads
    /// is printed.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                string[] pair = arg.Split('=', 2);
                ControlBLL.keywords[pair[0]] = pair[1];
            }
            ControlBLL control = new ControlBLL();
            control.reportCallback = text =>
            {
                Console.WriteLine("panel: " + text);
                return true;
            };
            control.start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                control.append(line);
                Thread.Sleep(300);
                Console.WriteLine("caption: " + readCaption().Replace("\r\n", " | "));
            }
            control.stop();
        }

        /// <summary>
        /// Reads the shared memory as the overlay does: UTF-8 text up to the first zero byte.
        /// </summary>
        private static string readCaption()
        {
            using (MemoryMappedFile file = MemoryMappedFile.CreateFromFile(SetForm.sharedMemory.path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read))
            using (Stream view = file.CreateViewStream(0, 0, MemoryMappedFileAccess.Read))
            {
                MemoryStream text = new MemoryStream();
                int b;
                while ((b = view.ReadByte()) > 0)
                {
                    text.WriteByte((byte)b);
                }
                return Encoding.UTF8.GetString(text.ToArray());
            }
        }
    }
}
