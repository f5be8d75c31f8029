using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
namespace Zimu
{
    /// <summary>
    /// A memory-mapped file in the temp folder that another process can open: Send writes the
    /// text in UTF-8 ended by a zero byte, replacing the text before it.
    /// </summary>
    public class SharedMemory
    {
        private const int capacity = 65536;
        public readonly string path;
        private MemoryMappedViewAccessor accessor;

        public SharedMemory(string name)
        {
            path = Path.Combine(Path.GetTempPath(), name);
            MemoryMappedFile file = MemoryMappedFile.CreateFromFile(path, FileMode.OpenOrCreate, null, capacity);
            accessor = file.CreateViewAccessor();
        }

        public void Send(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            lock (accessor)
            {
                accessor.WriteArray(0, bytes, 0, bytes.Length);
                accessor.Write(bytes.Length, (byte)0);
            }
        }
    }
}
