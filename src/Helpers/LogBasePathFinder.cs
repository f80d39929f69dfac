/*
 * Reads a path setting from Jane2ch.ini in the given directory. The file is decoded as Shift_JIS,
 * and the method returns the trimmed value of the first LogBasePath= line, or null when the file
 * or a usable line is missing.
 */
using System.IO;
using System.Text;
using System.Linq;

namespace JaneStyleSync2ch.Helpers
{
    public class LogBasePathFinder
    {
        public static string findPath(DirectoryInfo appDir)
        {
            var iniFile = appDir.EnumerateFiles("Jane2ch.ini").FirstOrDefault();
            if (iniFile != null)
            {
                using (var sr = new StreamReader(iniFile.FullName, Encoding.GetEncoding("Shift_JIS")))
                {
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();
                        if (line != null && line.StartsWith("LogBasePath="))
                        {
                            var path = line.Substring("LogBasePath=".Length);
                            // A blank value does not end the scan, so a later LogBasePath= line
                            // can still supply the path.
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                return path.Trim();
                            }
                        }
                    }
                }
            }
            return null;
        }
    }
}
