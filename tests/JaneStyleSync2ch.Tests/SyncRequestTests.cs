/*
 * Covers both halves of the favourites sync. toXML and createRequestXML build the request that a
 * thread or the favourites tree sends, and Merge rebuilds the tree from a reply's thread_group
 * using entity tables keyed by id. Crypt holds its key in static state, so the constructor clears
 * it and the encryption test clears it again in finally, leaving the other tests with plain
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using JaneStyleSync2ch.Helpers;
using Xunit;

namespace JaneStyleSync2ch.Tests
{
    /// <summary>
    /// The sync request that the tabs and favourites make, and the merge of the reply's favourites.
    /// </summary>
    public class SyncRequestTests : TempFolderTest
    {
        private const string Url = BrowserFilesTests.SoftwareUrl;

        public SyncRequestTests()
        {
            Crypt.removeKey();
        }

        private static Thread tab()
        {
            // With these numbers, toXML sends read 8, now 6 (one more than CurrentPosition) and
            // count 10, and IsSyncEnabled false goes out as exclude true.
            var thread = new Thread(Url, "A & <B>") { LocalCount = 10, LastReadPosition = 8, CurrentPosition = 5, IsSyncEnabled = false };
            thread.Posts.AddRange(new[] { 3, 7 });
            return thread;
        }

        private FavsGetter loadFavs()
        {
            Write("favorites.dat", BrowserFilesTests.Favorites);
            Write("jane2ch.brd", BrowserFilesTests.BoardList);
            var favs = new FavsGetter();
            favs.LoadList(Dir);
            favs.BoardListReader = new BoardListReader(new FileInfo(PathOf("jane2ch.brd")));
            return favs;
        }

        private static XElement request(FavsGetter favs, Dictionary<string, Thread> allThreads)
        {
            var sb = new StringBuilder();
            favs.createRequestXML(sb, allThreads, false);
            // The appended text is a list of sibling elements, so it is wrapped in a thread_group
            // root to parse as one element.
            return XElement.Parse("<thread_group>" + sb + "</thread_group>");
        }

        [Fact]
        public void ThreadIsSentWithPositionsExclusionAndOwnPosts()
        {
            var xml = XElement.Parse(tab().toXML(true));

            Assert.Equal(Url, (string)xml.Attribute("url"));
            Assert.Equal("A & <B>", (string)xml.Attribute("title"));
            Assert.Equal("8", (string)xml.Attribute("read"));
            Assert.Equal("6", (string)xml.Attribute("now"));
            Assert.Equal("10", (string)xml.Attribute("count"));
            Assert.Equal("true", (string)xml.Attribute("exclude"));
            Assert.Equal("3,7", (string)xml.Attribute("rl_post"));

            // Own posts go out only when toXML is given true.
            Assert.Null(XElement.Parse(tab().toXML(false)).Attribute("rl_post"));
            var oneLine = tab();
            oneLine.LocalCount = 1;
            // A thread with a single line sends no read attribute.
            Assert.Null(XElement.Parse(oneLine.toXML(true)).Attribute("read"));
        }

        [Fact]
        public void ThreadBehindTheServerSendsTheServersPositions()
        {
            var thread = tab();
            // With UseDummySync the Sync values replace the local ones, and now is again the
            // position plus one, so 30 gives 31.
            thread.UseDummySync = true;
            thread.SyncLastReadPosition = 40;
            thread.SyncCurrentPosition = 30;
            thread.SyncCount = 50;
            var xml = XElement.Parse(thread.toXML(false));

            Assert.Equal(new[] { "40", "31", "50" }, new[] { "read", "now", "count" }.Select(n => (string)xml.Attribute(n)));
        }

        [Fact]
        public void HighestCryptLevelEncryptsEveryFieldSoThatItDecryptsBack()
        {
            // Level 5 encrypts every field. The title, numbers and posts are decrypted with the
            // thread URL as a second argument, and a board title with the board's URL built from
            // host and bbs.
            Crypt.setKey(5, "secret");
            try
            {
                var xml = XElement.Parse(tab().toXML(true));
                var url = (string)xml.Attribute("url");
                Assert.NotEqual(Url, url);
                Assert.Equal(Url, Crypt.decUrl(url));
                Assert.NotEqual("A & <B>", (string)xml.Attribute("title"));
                Assert.Equal("A & <B>", Crypt.decTitle((string)xml.Attribute("title"), Url));
                Assert.Equal("8", Crypt.decRead((string)xml.Attribute("read"), Url));
                Assert.Equal("6", Crypt.decNow((string)xml.Attribute("now"), Url));
                Assert.Equal("10", Crypt.decCount((string)xml.Attribute("count"), Url));
                Assert.Equal(new[] { 3, 7 }, Crypt.decPosts((string)xml.Attribute("rl_post"), Url));

                var dir = request(loadFavs(), new Dictionary<string, Thread>()).Element("dir");
                Assert.Equal("ソフト <1>", Crypt.decFolder((string)dir.Attribute("name")));
                Assert.Equal("ニュース速報", Crypt.decTitle((string)dir.Element("bd").Attribute("title"), "http://hayabusa.2ch.net/news/"));
            }
            finally
            {
                Crypt.removeKey();
            }
        }

        [Fact]
        public void FavouritesAreSentAsTheirTreeAndCollected()
        {
            var allThreads = new Dictionary<string, Thread>();
            var group = request(loadFavs(), allThreads);

            var dir = group.Element("dir");
            Assert.Equal("ソフト <1>", (string)dir.Attribute("name"));
            Assert.Equal(Url, (string)dir.Element("thread").Attribute("url"));
            Assert.Equal("http://hayabusa.2ch.net/news/", (string)dir.Element("bd").Attribute("url"));
            Assert.Equal("トップ", (string)group.Element("thread").Attribute("title"));
            // Only thread items land in allThreads, keyed by URL in tree order, and the board item
            // in the folder does not.
            Assert.Equal(new[] { Url, "http://hayabusa.2ch.net/test/read.cgi/news/1111111111/" }, allThreads.Keys);
        }

        [Fact]
        public void ReplyFavouritesReplaceTheTreeAndAreSaved()
        {
            var favs = loadFavs();
            var allThreads = new Dictionary<string, Thread>();
            request(favs, allThreads);
            var known = allThreads[Url];
            // Ids 1 and 2 are threads and 3 is a board; the reply also names th 9, found in
            // neither table, which the merge skips.
            var entities = new Dictionary<string, Thread>
            {
                { "1", known },
                { "2", new Thread("http://hayabusa.2ch.net/test/read.cgi/news/2222222222/", "新しいスレ") },
            };
            var boards = new Dictionary<string, Tuple<string, string>>
            {
                { "3", Tuple.Create("http://egg.2ch.net/software/", "ソフトウェア板") },
            };
            var reply = XElement.Parse(
                "<thread_group category=\"favorite\">" +
                "<dir name=\"新しいフォルダ\"><th id=\"2\"/><bd id=\"3\"/><th id=\"9\"/></dir>" +
                "<dir name=\"ソフト &lt;1&gt;\"><th id=\"1\"/></dir>" +
                "</thread_group>");

            favs.Merge(reply, entities, boards);

            var threads = favs.GetFavThreads().ToList();
            Assert.Equal(new[] { "新しいスレ", "スレ <新> & 話" }, threads.Select(t => t.Title));
            // The merge reuses the Thread object already known for the URL rather than making a
            // new one.
            Assert.Same(known, threads[1]);
            Assert.Equal("新しいフォルダ", (string)request(favs, new Dictionary<string, Thread>()).Element("dir").Attribute("name"));

            favs.Save(null);
            var again = new FavsGetter();
            again.LoadList(Dir);
            // The reply's order replaces the loaded one, with the new folder first.
            Assert.Equal(new[] { "/新しいフォルダ/新しいスレ", "/ソフト <1>/スレ <新> & 話" }, again.GetFavThreads().Select(t => t.Path + t.Title));
            // The board name comes from the board list, since the reply gave the new thread only a
            // URL and title.
            Assert.Equal("ニュース速報", again.GetFavThreads().First().Board.Name);
            var saved = File.ReadAllText(PathOf("favorites.dat"), ShiftJis);
            Assert.Contains("category=\"ニュース\"", saved);
            Assert.Contains("<item board=\"ソフトウェア板\" host=\"egg.2ch.net\" bbs=\"software\" name=\"ソフトウェア板\" />", saved);
            // The old board item and the top-level thread, both left out of the reply, are gone:
            // the reply replaces the tree rather than adding to it.
            Assert.DoesNotContain("name=\"ニュース速報\"", saved);
            Assert.DoesNotContain("1111111111", saved);
        }

        [Fact]
        public void FolderTheReplyLeavesUnsyncedKeepsItsThreads()
        {
            var favs = loadFavs();
            // A folder marked s="n" with no children keeps the threads it had, unlike the replaced
            // tree above.
            favs.Merge(XElement.Parse("<thread_group><dir name=\"ソフト &lt;1&gt;\" s=\"n\"/></thread_group>"),
                new Dictionary<string, Thread>(), new Dictionary<string, Tuple<string, string>>());

            Assert.Equal(new[] { "スレ <新> & 話" }, favs.GetFavThreads().Select(t => t.Title));
        }
    }
}
