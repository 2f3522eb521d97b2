/*
 * Builds mod test inputs on disk: NewFolder makes an empty folder with a unique name under the
 * temp path, Write fills a folder from alternating path and content arguments, Folder does both in
 * one call, and Pack zips a folder into one file.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Ambermoon.Mod.Tests
{
    /// <summary>Writes mod folders and packed mods of test files into a new temporary folder.</summary>
    static class TestMod
    {
        public const string Manifest = @"{ ""Id"": ""test"", ""Name"": ""Test"", ""Version"": ""1.2"" }";

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "modtests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Writes the files (path, then content; byte[] or text) into the folder.</summary>
        public static string Write(string folder, params object[] files)
        {
            // Arguments come in pairs, so ("assets/maps/12.json", "{}") writes one file, and an
            // odd count makes files[i + 1] throw IndexOutOfRangeException on the last path.
            for (int i = 0; i < files.Length; i += 2)
            {
                var path = Path.Combine(folder, (string)files[i]);
                // Creates the parent folders of nested paths such as assets/maps/12.json before
                // the file is written.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Content that is neither byte[] nor string fails the string cast with
                // InvalidCastException.
                if (files[i + 1] is byte[] bytes)
                    File.WriteAllBytes(path, bytes);
                else
                    File.WriteAllText(path, (string)files[i + 1]);
            }
            return folder;
        }

        public static string Folder(params object[] files) => Write(NewFolder(), files);

        public static string Pack(string folder, string file)
        {
            // The folder's contents go to the zip root without the folder's own name, and an
            // existing file at the target path makes this throw IOException.
            ZipFile.CreateFromDirectory(folder, file);
            return file;
        }
    }
}
