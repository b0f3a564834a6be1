using System.IO;

namespace Ixvotor.Core.Common
{
    public static class FileHelper
    {
        /// <summary>
        /// Makes the folder when missing and opens a new text file.
        /// </summary>
        public static StreamWriter CreateStreamWriter(string fullPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fullPath)));
            return new StreamWriter(fullPath, false);
        }
    }
}
