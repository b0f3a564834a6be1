using System;
using System.IO;

namespace Ixvotor.Core.Common
{
    public static class ApplicationDataPath
    {
        /// <summary>
        /// The program's settings folder, Settings under the program's folder, made when missing.
        /// </summary>
        public static string Settings => Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Settings")).FullName;
    }
}
