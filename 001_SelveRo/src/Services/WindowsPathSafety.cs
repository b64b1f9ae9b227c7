// Also embedded in SelveRo.exe as SelveRo.WindowsPathSafety.cs: the PowerShell updater compiles this
// file with Add-Type, so it stays self-contained C# 5.
using System;
using System.Collections.Generic;
using System.IO;

namespace SelveRo.Services
{
    public static class WindowsPathSafety
    {
        /// <summary>Throws when the path, or any ancestor of it that exists, is a reparse point.</summary>
        public static void CheckAncestry(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) &&
                    (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Refusing a linked path: " + current);
                current = Path.GetDirectoryName(current);
            }
        }

        /// <summary>Every file below root, refusing any linked folder or file on the way.</summary>
        public static IEnumerable<string> EnumerateFiles(string root)
        {
            CheckAncestry(root);
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                string folder = pending.Pop();
                foreach (string entry in Directory.EnumerateFileSystemEntries(folder))
                {
                    FileAttributes attributes = File.GetAttributes(entry);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Refusing a linked path: " + entry);
                    if ((attributes & FileAttributes.Directory) != 0)
                        pending.Push(entry);
                    else
                        yield return entry;
                }
            }
        }
    }
}
