/*
 * Each test gets a new randomly named folder under the temp path, which Dispose deletes with all
 * its contents; Write joins lines with CRLF, ends the file with one, and encodes Shift_JIS. The
 * assembly runs its tests one at a time, as several share static state such as the Crypt key and
 * the IdxManager log folder.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaneStyleSync2ch.Tests
{
    /// <summary>
    /// Gives each test an empty folder and writes the browser's Shift_JIS files into it.
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected static readonly Encoding ShiftJis = Encoding.GetEncoding("shift_jis");
        protected readonly DirectoryInfo Dir;

        protected TempFolderTest()
        {
            Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        protected string PathOf(string name)
        {
            return Path.Combine(Dir.FullName, name);
        }

        protected void Write(string name, params string[] lines)
        {
            // Creating the parent folder first lets names include subfolders, as the Logs paths
            // do.
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name)));
            File.WriteAllText(PathOf(name), string.Join("\r\n", lines) + "\r\n", ShiftJis);
        }

        public virtual void Dispose()
        {
            Dir.Delete(true);
        }
    }
}
