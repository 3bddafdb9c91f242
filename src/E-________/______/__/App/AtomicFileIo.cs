using System.IO;
using System.Text;

namespace LotteryMonitor
{
    internal static class AtomicFileIo
    {
        public static void WriteAllTextAtomic(string path, string contents, Encoding encoding) { File.WriteAllText(path, contents ?? ""); }
        public static string ReadAllTextShared(string path, Encoding encoding) { return File.ReadAllText(path); }
    }
}
