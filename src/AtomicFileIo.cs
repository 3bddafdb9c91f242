using System;
using System.IO;
using System.Text;
using System.Threading;

namespace LotteryMonitor
{
    /// <summary>原子写入（同目录临时文件再替换）与共享读取，避免崩溃或并发时读到截断文件。</summary>
    internal static class AtomicFileIo
    {
        public static void WriteAllTextAtomic(string path, string contents, Encoding encoding)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                byte[] data = (encoding ?? new UTF8Encoding(false)).GetBytes(contents ?? "");
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    fs.Write(data, 0, data.Length);
                    fs.Flush(true);
                }
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        if (File.Exists(path)) File.Replace(tmp, path, null, true);
                        else File.Move(tmp, path);
                        return;
                    }
                    catch (IOException) when (attempt < 3)
                    {
                        Thread.Sleep(60);
                    }
                }
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
        }

        public static string ReadAllTextShared(string path, Encoding encoding)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var reader = new StreamReader(fs, encoding ?? Encoding.UTF8, true))
                        return reader.ReadToEnd();
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(40);
                }
            }
        }
    }
}
