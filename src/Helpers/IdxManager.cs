/*
 * Reads and writes a thread's local log files, kept in Logs\2ch\{category}\{board} under the
 * folder given to setLogBaseFolder as {id}.dat, {id}.abn and {id}.idx next to a BoardDB.db.
 * applyIdxInfo fills a Thread from the abn bytes and the idx lines, and Write, under
 * App.SyncObject, stores the thread's counters in BoardDB.db, optionally the abn bytes, and then
 * rewrites the idx file in the line layout the reader expects. Every path goes through
 * openBoardDir, which creates missing directories and returns null when the thread lacks board or
 * category names; each caller then returns without doing anything. setLogBaseFolder must be called
 * before any other member.
 */
using System;
using System.IO;

using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Data.Common;
using System.Threading;
namespace JaneStyleSync2ch.Helpers
{
    internal class IdxManager
    {
        /// <summary>
        /// Root of the log tree; set through setLogBaseFolder and read by openBoardDir on every
        /// call.
        /// </summary>
        private static DirectoryInfo _logBaseFolder;

        /// <summary>
        /// Returns the thread's .dat location, possibly for a file that does not exist yet, or null
        /// when its board directory cannot be resolved.
        /// </summary>
        public static FileInfo getDatFile(Thread thread)
        {
            DirectoryInfo boardDir = openBoardDir(thread);                   
            FileInfo datFileInfo = openDatFile(thread, boardDir);
            
            return datFileInfo;
        }

        /// <summary>
        /// Any exception while reading is caught and reported as false, so callers such as the
        /// favorites merge carry on with whatever fields were set before the failure.
        /// </summary>
        public static bool applyIdxInfo(Thread thread)
        {
            try
            {
                return _applyIdxInfo(thread);
            }
            catch {}
            return false;
        }

        /// <summary>
        /// Returns false when the board directory cannot be resolved or no idx file exists, and
        /// true once an idx file has been read, even if it has too few lines to parse. The abn file
        /// is read first and independently, so its data is applied even when the idx part returns
        /// false.
        /// </summary>
        public static bool _applyIdxInfo(Thread thread)
        {
            DirectoryInfo boardDir = openBoardDir(thread);

            if (boardDir == null)
            {
                return false;
            }

            FileInfo abnFileInfo = openAbnFile(thread, boardDir);

            if (abnFileInfo != null && abnFileInfo.Exists)
            {
                using (FileStream fileStream = abnFileInfo.OpenRead())
                {
                    byte[] bytes = new byte[fileStream.Length];
                    fileStream.Read(bytes, 0, bytes.Length);

                    // The raw bytes are kept so writeAbnInfo can write them back; i is the 1-based
                    // post number of each byte, and each byte equal to 8 adds that number to
                    // Posts, e.g. bytes 0,8,0,8 add 2 and 4.
                    thread.AbnList = new List<byte>(bytes);

                    int i = 0;
                    foreach (var b in bytes)
                    {
                        i++;
                        if (b == 8)
                        {
                            thread.Posts.Add(i);
                        }
                    }
                }
            }

            // idx ファイルを読んで、なんかいろいろ取得する
            {
                FileInfo idxFileInfo = openIdxFile(thread, boardDir);

                if (idxFileInfo == null)
                {
                    return false;
                }

                if (!idxFileInfo.Exists)
                {
                    return false;
                }
                
                using (FileStream fileStream = idxFileInfo.OpenRead())
                using (StreamReader streamReader = new StreamReader(fileStream, Encoding.GetEncoding("Shift_JIS")))
                {
                    List<String> lines = new List<string>();
                    while (!streamReader.EndOfStream)
                    {
                        lines.Add(streamReader.ReadLine());
                    }
                        // All lines are kept on the thread whatever their count; the fields below
                        // need at least eight lines because lines[7] is read.
                        thread.idxLines = lines;
                    if (lines.Count > 7)
                    {                        
                        int num = 0;

                        // lines[2] is the local post count and lines[3] the view position, each -1
                        // when not a number; lines[1] is taken as last-modified text, and an
                        // unparsable lines[6] leaves State unchanged.
                        if (Int32.TryParse(lines[2], out num))
                        {
                            thread.LocalCount = num;
                        }
                        else
                        {
                            thread.LocalCount = -1;
                        }

                        thread.LastModified = lines[1];
                        if (Int32.TryParse(lines[3], out num))
                        {
                            thread.CurrentPosition = num;
                        }
                        else
                        {
                            thread.CurrentPosition = -1;
                        }

                        if (Int32.TryParse(lines[6], out num))
                        {
                            thread.State = num;
                        }

                        // lines[7] holds the unread count, so the read position is LocalCount
                        // minus it: 120 local posts with 20 unread give LastReadPosition 100, and
                        // a CurrentPosition of 110 then raises it to 110. writeInLock stores the
                        // same difference, so a write followed by a read returns the same
                        // position.
                        if (Int32.TryParse(lines[7], out num))
                        {
                            thread.LastReadPosition = thread.LocalCount - num;
                        }
                        else
                        {
                            thread.LastReadPosition = -1;
                        }
                        // The read position is raised to at least the view position and written
                        // back at once. Writing takes App.SyncObject and rewrites this same file,
                        // so the reader is closed first.
                        if (thread.LastReadPosition < thread.CurrentPosition)
                        {
                            thread.LastReadPosition = thread.CurrentPosition;
                            streamReader.Close();
                            Write(thread);
                        }



                     }
                   
                }

                return true;
            }


        }

        // ブックマークを更新して、JaneSyncを除く他のアプリに
        // 補整されないように
        public static void Write(Thread thread, bool writeAbn = false)
        {
            // Writes through this method are serialized on App.SyncObject; the abn file is written
            // only when writeAbn is true.
            lock (App.SyncObject)
            {
                writeInLock(thread, writeAbn);    
            }
        }

        /// <summary>
        /// Order is database row, then abn bytes if requested, then the idx file; an unresolved
        /// board directory stops before any of them.
        /// </summary>
        private static void writeInLock(Thread thread, bool writeAbn)
        {
            DirectoryInfo boardDir = openBoardDir(thread);

            if (boardDir == null)
            {
                return;
            }

            writeThreadInfoToBoardDB(thread, boardDir);

            if (writeAbn)
            {
                FileInfo abnFileInfo = openAbnFile(thread, boardDir);
                if (abnFileInfo == null)
                {
                    return;
                }
                writeAbnInfo(abnFileInfo, thread);
            }

            FileInfo idxFileInfo = openIdxFile(thread, boardDir);
            if (idxFileInfo == null)
            {
                return;
            }

            // An existing idx file is truncated and fully rewritten; otherwise it is created.
            FileStream fileStream = idxFileInfo.Exists
                ? idxFileInfo.Open(FileMode.Truncate, FileAccess.Write)
                : idxFileInfo.Create();

            using (var writer = new StreamWriter(fileStream, Encoding.GetEncoding("Shift_JIS")))
            {
                // The unread count is clamped at zero, so a read position past LocalCount is
                // stored as nothing unread.
                int unreadCount = thread.LocalCount - thread.LastReadPosition;
                if (unreadCount < 0)
                {
                    unreadCount = 0;
                }

                writer.WriteLine(thread.Title);
                writer.WriteLine(thread.LastModified);
                writer.WriteLine(thread.LocalCount);
                writer.WriteLine(thread.CurrentPosition);
                writer.WriteLine("");
                writer.WriteLine("http://" + (thread.Board == null ? "" : thread.Board.Host) + "/" + thread.BoardId);
                writer.WriteLine(thread.State);
                writer.WriteLine(unreadCount);
                writer.WriteLine("");
                writer.WriteLine("");
                writer.WriteLine("");
                writer.WriteLine("");
                writer.WriteLine("0");
                writer.Close();
            }
        }

        private static void writeAbnInfo(FileInfo abnFileInfo, Thread thread)
        {
            // Does nothing without AbnList. The file is created or opened for writing, the bytes
            // are written from its start, any failure in opening or writing is swallowed, and the
            // stream is closed in finally.
            if (thread.AbnList == null)
            {
                return;
            }
            FileStream fs = null;
            try
            {
                fs = !abnFileInfo.Exists ? abnFileInfo.Create() : abnFileInfo.OpenWrite();
            }
            catch
            {
                if (fs != null)
                    fs.Close();
            }

            if (fs == null)
            {
                return;
            }

            try
            {
                byte[] buf;
                if (thread.AbnList != null)
                {
                    buf = thread.AbnList.ToArray();
                }
                else
                {
                    return;
                }

                fs.Write(buf, 0, buf.Length);
            }
            catch
            {
            }
            finally
            {
                fs.Close();
            }
        }
        /// <summary>
        /// Thread, Board, Board.Name, Board.Category and Category.Name must all be non-null,
        /// because both names become directory names; otherwise null is returned.
        /// </summary>
        private static DirectoryInfo openBoardDir(Thread thread)
        {
            // \JaneStyle{hash}\Logs\2ch\{Category}\{Board}\

            // Thread にカテゴリ情報があると良い
            if (thread == null || thread.Board == null || thread.Board.Name == null || thread.Board.Category == null || thread.Board.Category.Name == null)
            {
                return null;
            }

            DirectoryInfo boardDir = null;
            try
            {
                // \JaneStyle{hash}\Logs\
                DirectoryInfo logDir = _logBaseFolder.GetDirectories("Logs").FirstOrDefault();
                // A missing Logs folder is created; if _logBaseFolder was never set, the lookup
                // throws, the catch below logs it and null is returned.
                if (logDir == null || !logDir.Exists)
                {
                    logDir = new DirectoryInfo(_logBaseFolder.FullName + "\\Logs");
                    logDir.Create();
                }
                
                if (logDir == null)
                {
                    return null;
                }

                // \JaneStyle{hash}\Logs\2ch\
                DirectoryInfo dir2ch = logDir.GetDirectories("2ch").FirstOrDefault();
                if (dir2ch == null || !dir2ch.Exists)
                {
                    dir2ch = new DirectoryInfo(logDir.FullName + "\\2ch");
                    dir2ch.Create();
                }
             
                if (dir2ch == null)
                {
                    return null;
                }

                // \JaneStyle{hash}\Logs\2ch\板カテゴリ\
                DirectoryInfo dirCategory = new DirectoryInfo(dir2ch.FullName + "\\" + thread.Board.Category.Name.Replace("/", "$Slash"));
                // Slashes in category and board names become $Slash so each name stays one
                // directory level, e.g. A/B becomes A$SlashB. Refresh updates the cached Exists
                // flag after Create, which the check below relies on.
                if (!dirCategory.Exists)
                {
                    dirCategory.Create();
                    dirCategory.Refresh();
                }

                if (!dirCategory.Exists)
                {
                    return null;
                }

                // \JaneStyle{hash}\Logs\2ch\板カテゴリ\板\
                boardDir = new DirectoryInfo(dirCategory.FullName + "\\" + thread.Board.Name.Replace("/", "$Slash"));
                // The board directory is created without a second existence check and returned as
                // built.
                if (!boardDir.Exists)
                {
                    boardDir.Create();
                }
            }
            catch (Exception)
            {
                // Errors are only written to the console; boardDir keeps whatever it held when the
                // exception occurred, null if it was not yet assigned.
                Console.WriteLine("error in openBoardDir");
            }

            return boardDir;
        }

        /// <summary>
        /// Prefers the file GetFiles finds; otherwise returns a FileInfo for the path that would
        /// hold it, so callers must check Exists.
        /// </summary>
        private static FileInfo openDatFile(Thread thread, DirectoryInfo boardDir)
        {
            if (boardDir == null)
            {
                return null;
            }
            FileInfo datFileInfo = boardDir.GetFiles(thread.Id + ".dat").FirstOrDefault();

            if (datFileInfo != null)
            {
                return datFileInfo;
            }

            return new FileInfo(boardDir.FullName + "\\" + thread.Id + ".dat");
        }

       

        /// <summary>
        /// Same lookup for the .abn file; writeAbnInfo creates it when it does not exist.
        /// </summary>
        private static FileInfo openAbnFile(Thread thread, DirectoryInfo boardDir)
        {
            if (boardDir == null)
            {
                return null;
            }
            FileInfo abnFileInfo = boardDir.GetFiles(thread.Id + ".abn").FirstOrDefault();

            if (abnFileInfo != null)
            {
                return abnFileInfo;
            }

            return new FileInfo(boardDir.FullName + "\\" + thread.Id + ".abn");
        }

        /// <summary>
        /// Same lookup for the .idx file; _applyIdxInfo returns false when it does not exist, and
        /// writeInLock creates it.
        /// </summary>
        private static FileInfo openIdxFile(Thread thread, DirectoryInfo boardDir)
        {
            if (boardDir == null)
            {
                return null;
            }
            FileInfo idxFileInfo = boardDir.GetFiles(thread.Id + ".idx").FirstOrDefault();

            if (idxFileInfo != null)
            {
                return idxFileInfo;
            }

            return new FileInfo(boardDir.FullName + "\\" + thread.Id + ".idx");
        }

        private static void writeThreadInfoToBoardDB(Thread thread, DirectoryInfo boardDir)
        {
            // -1 marks an unknown read position, and the database is then left alone.
            if (thread.LastReadPosition == -1)
                return;

            // The clamp changes the Thread itself, so the later idx write sees it too: a read
            // position of 130 with 120 local posts becomes 120, and new_lines becomes 0.
            if (thread.LocalCount < thread.LastReadPosition)
            {
                thread.LastReadPosition = thread.LocalCount;
            }

            string dbPath = boardDir.FullName + "\\BoardDB.db";
            
            FileInfo dbFileInfo = new FileInfo(dbPath);
            // Only an existing BoardDB.db is updated; no database or table is created here.
            if (dbFileInfo.Exists)
            {
                try
                {
                    using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbPath))
                    using (SQLiteCommand command = conn.CreateCommand())
                    {
                        conn.Open();

                        // insert or replace replaces a row that conflicts on a unique key instead
                        // of failing. All numbers are passed as strings, & in the title is written
                        // as &amp;, and read_pos is always 0.
                        command.CommandText =
                            "insert or replace INTO idxlist (datname, title, lines, view_pos, new_lines, last_modified, state, read_pos) " +
                            "VALUES(@datname, @title, @lines, @view_pos, @new_lines, @last_modified, @state, @read_pos)";
                        command.Parameters.AddWithValue("@datname", thread.Id);
                        command.Parameters.AddWithValue("@title", thread.Title.Replace("&", "&amp;"));
                        command.Parameters.AddWithValue("@lines", thread.LocalCount.ToString());
                        command.Parameters.AddWithValue("@view_pos", thread.CurrentPosition.ToString());
                        command.Parameters.AddWithValue("@new_lines", (thread.LocalCount - thread.LastReadPosition).ToString());
                        command.Parameters.AddWithValue("@last_modified", thread.LastModified ?? "");
                        command.Parameters.AddWithValue("@state", thread.State.ToString());
                        command.Parameters.AddWithValue("@read_pos", "0");
                        command.ExecuteNonQuery();
                        Console.WriteLine(thread.Title + ":" + thread.CurrentPosition + ", " + (thread.LocalCount - thread.LastReadPosition));
                    }
                }
                catch (Exception)
                {
                }

            }
            return;
        }

        /// <summary>
        /// Must be called before any lookup, since openBoardDir builds every path from this folder.
        /// </summary>
        internal static void setLogBaseFolder(DirectoryInfo logBaseFolder)
        {
            _logBaseFolder = logBaseFolder;
        }
    }
}
