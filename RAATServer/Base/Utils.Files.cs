/*
 * File-system helpers. The temp folder and the application-data folder are both named after
 * Eldelin.Debug.Product, so Debug.Init must run first, or Path.Combine throws on the null name.
 * Each call creates its folder if it is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Base
{
    public static partial class Utils
    {
        public static void Exit(int code)
        {
            Environment.Exit(code);
        }

        public static string GetTempPath()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Eldelin.Debug.Product)).FullName;
        }

        /// <summary>
        /// The folder of the name given to Debug.Init, with no trailing separator.
        /// </summary>
        public static string GetLocalApplicationDataDirectory()
        {
            // SpecialFolderOption.Create makes the base folder if it is missing, and
            // CreateDirectory then adds the product subfolder.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Eldelin.Debug.Product);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static IEnumerable<string> IterateFilesRecursively(string dir)
        {
            // A missing folder gives an empty sequence instead of the exception that
            // EnumerateFiles would throw.
            if (!Directory.Exists(dir))
                return Enumerable.Empty<string>();
            return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories);
        }
    }
}
