/*
 * Each test serves dat files from the temporary hosts folder through SyncServer.Server on a free
 * local port, and FetchDat writes into the Logs tree that IdxManager points at.
 * ThreadUpdater.initUrls is called again before each fetch meant to reach the host, since a second
 * FetchDat without it does not pick up a changed file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using JaneStyleSync2ch.Helpers;
using Xunit;

namespace JaneStyleSync2ch.Tests
{
    /// <summary>
    /// Downloading a favourite's dat from its host, with the stand-in in stubs/ as the host.
    /// </summary>
    public class DatDownloadTests : TempFolderTest
    {
        private readonly SyncServer.Server _server;
        private readonly int _port;

        public DatDownloadTests()
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the server to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new SyncServer.Server(_port, PathOf("hosts"));
            _server.Start();
            Write("jane2ch.brd", BrowserFilesTests.BoardList);
            IdxManager.setLogBaseFolder(Dir);
            ThreadUpdater.initUrls();
        }

        public override void Dispose()
        {
            _server.Stop();
            base.Dispose();
        }

        private Thread favourite()
        {
            var thread = new Thread("スレ", "software", "ソフトウェア板", "1234567890", "127.0.0.1:" + _port);
            thread.Board = new BoardListReader(new FileInfo(PathOf("jane2ch.brd"))).GetBoardById("software");
            return thread;
        }

        /// <summary>
        /// The server maps GET /software/dat/1234567890.dat to this file under its dat folder.
        /// </summary>
        private const string Served = "hosts/software/1234567890.dat";

        private void serve(params string[] lines)
        {
            Write(Served, lines);
        }

        private string local
        {
            get { return PathOf(Path.Combine("Logs", "2ch", "ソフトウェア", "ソフトウェア板", "1234567890.dat")); }
        }

        [Fact]
        public void DatIsDownloadedThenOnlyItsNewLinesAppended()
        {
            serve("名無し<>sage<>2026/08/01<> 一 <>スレ", "名無し<><>2026/08/01<> 二 <>", "名無し<><>2026/08/01<> 三 <>");
            var thread = favourite();

            thread.FetchDat(false);

            Assert.Equal(3, thread.LocalCount);
            Assert.Equal(File.ReadAllText(PathOf(Served)), File.ReadAllText(local));
            Assert.NotNull(thread.LastModified);
            Assert.False(thread.IsLoading);

            // The first line changes on the host too: only a ranged request keeps the local one.
            serve("名無し<>sage<>2026/08/01<> 壱 <>スレ", "名無し<><>2026/08/01<> 二 <>", "名無し<><>2026/08/01<> 三 <>",
                "名無し<><>2026/08/02<> 四 <>", "名無し<><>2026/08/02<> 五 <>");
            // Moving the host file's time a minute ahead makes its Last-Modified newer than the
            // one the client holds, so the host sends data rather than 304.
            File.SetLastWriteTimeUtc(PathOf(Served), DateTime.UtcNow.AddMinutes(1));
            ThreadUpdater.initUrls();
            thread.FetchDat(false);

            Assert.Equal(5, thread.LocalCount);
            var lines = File.ReadAllLines(local, ShiftJis);
            Assert.Equal(5, lines.Length);
            // 一 and 壱 both take two bytes in Shift_JIS, so the range offset still falls at the
            // start of the fourth line and the changed first line is never fetched.
            Assert.Contains(" 一 ", lines[0]);
            Assert.Contains(" 五 ", lines[4]);
        }

        [Fact]
        public void DatIsFetchedOncePerSyncAndNotAgainWhileUnchanged()
        {
            serve("名無し<>sage<>2026/08/01<> 一 <>スレ");
            var thread = favourite();
            thread.FetchDat(false);
            var time = File.GetLastWriteTimeUtc(PathOf(Served));

            serve("名無し<>sage<>2026/08/01<> 一 <>スレ", "名無し<><>2026/08/02<> 二 <>");
            thread.FetchDat(false);
            Assert.Equal(1, thread.LocalCount);

            // Restoring the old time makes the host answer 304, so the two-line file is not read
            // and the thread is not marked unread.
            File.SetLastWriteTimeUtc(PathOf(Served), time);
            ThreadUpdater.initUrls();
            thread.FetchDat(false);
            Assert.Equal(1, thread.LocalCount);
            Assert.False(thread.becomeUnreadByUpdate);
            Assert.False(thread.IsLoading);
        }

        [Fact]
        public void ReplyNotInDatFormatMarksTheThreadAsAProblem()
        {
            // The host answers 200 with a body that is not dat lines.
            serve("<html>404 Not Found</html>");
            var thread = favourite();

            thread.FetchDat(false);

            Assert.Equal(ThreadState.problem, thread.State);
            Assert.Equal(0, thread.LocalCount);
            Assert.Null(thread.LastModified);
        }
    }
}
