/*
 * Reads session.dat as Shift_JIS and splits it into tab entries, which are parsed into Thread
 * objects, and all other lines, which are kept verbatim. Save rewrites the same file: first the
 * caller's threads, then the kept lines in their original order. Save writes to the file that Load
 * located, so Load must run first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace JaneStyleSync2ch.Helpers
{
    class TabsGetter
    {
        private FileInfo _datFileInfo;
        private bool _isLoaded;
        private List<Thread> _threads = new List<Thread>();
        /// <summary>
        /// Non-entry lines of session.dat, written back unchanged after all entries on Save.
        /// </summary>
        private List<string> remainList = new List<string>();

        internal void Load(DirectoryInfo directoryInfo)
        {
            _datFileInfo = directoryInfo.GetFiles("session.dat").FirstOrDefault();
            if (_datFileInfo != null && _datFileInfo.Exists)
            {
                using (var sr = new StreamReader(_datFileInfo.OpenRead(), Encoding.GetEncoding("Shift_JIS")))
                {
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();
                        
                        // A line with at least seven tabs, enough to hold the title in field 7, is
                        // taken as a tab entry.
                        if (line.Count(c => c == '\t') > 6)
                        {
                            var thContents = line.Split('\t');
                            // Field 0 is the URL and field 7 the title. Doubled ampersands are
                            // collapsed here and doubled again in Save, so a stored "A&&B" becomes
                            // "A&B" in memory and "A&&B" on disk again.
                            var th = new Thread(thContents[0], thContents[7].Replace("&&", "&"));
                            th.Line = line;
                            _threads.Add(th);
                        }
                        else
                        {
                            remainList.Add(line);
                        }
                    }
                }
                // Set only when the file existed, so IsLoaded stays false after a Load on a
                // directory without session.dat.
                _isLoaded = true;
            }
        }

        public bool IsLoaded
        {
            get 
            { 
                return _datFileInfo != null && _isLoaded;
            }
        }

        public IEnumerable<Thread> GetTabThreads()
        {
            return _threads;
        }
        
        public void Save(IEnumerable<Thread> list)
        {
            var encoding = Encoding.GetEncoding("Shift_JIS");
            // ファイルの内容を空にする
            using (var fs = File.Open(_datFileInfo.FullName, FileMode.Truncate, FileAccess.Write))
            {
                using (var sw = new StreamWriter(fs, encoding))
                {
                    foreach (var thread in list)
                    {
                        // The fields between URL and title are written as fixed values rather than
                        // those read, so only each thread's URL and title carry over from the
                        // loaded line.
                        sw.WriteLine(string.Format("{0}\t10\t10\t830\t590\t{1}\t{2}\t{3}", thread.Uri.ToString(), 1, 1, thread.Title.Replace("&", "&&")));
                    }
                    foreach (var remain in remainList)
                    {
                        sw.WriteLine(remain);
                    }
                }
            }
        }
    }
}
