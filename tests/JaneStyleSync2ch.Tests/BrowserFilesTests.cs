/*
 * Each test writes a browser file into its temporary folder in Shift_JIS, reads it with the
 * matching reader and checks what was parsed; the tab and favourite tests also save and read back.
 * BoardList, Favorites and SoftwareUrl are shared with the sync and download tests, which rely on
 * the same board, category and log layout.
 */
using System.IO;
using System.Linq;
using JaneStyleSync2ch.Helpers;
using Xunit;

namespace JaneStyleSync2ch.Tests
{
    /// <summary>
    /// Reading and writing back the browser's tab list, favourites, board list and thread logs.
    /// </summary>
    public class BrowserFilesTests : TempFolderTest
    {
        internal const string SoftwareUrl = "http://egg.2ch.net/test/read.cgi/software/1234567890/";

        internal static readonly string[] BoardList =
        {
            "[BoardList]\t1",
            "ソフトウェア\t0",
            "egg.2ch.net\tsoftware\tソフトウェア板",
            "空のカテゴリ\t0",
            "ニュース\t0",
            "hayabusa.2ch.net\tnews\tニュース速報",
        };

        /// <summary>
        /// Attribute values hold raw angle brackets, which strict XML would reject, beside an
        /// escaped ampersand; the item without datname is a board and not a thread, so two threads
        /// are read.
        /// </summary>
        internal static readonly string[] Favorites =
        {
            "<favorite>",
            "<folder name=\"ソフト <1>\" expanded=\"true\">",
            "<item name=\"スレ <新> &amp; 話\" board=\"ソフトウェア板\" bbs=\"software\" datname=\"1234567890\" host=\"egg.2ch.net\"/>",
            "<item name=\"ニュース速報\" board=\"ニュース速報\" bbs=\"news\" host=\"hayabusa.2ch.net\"/>",
            "</folder>",
            "<item name=\"トップ\" board=\"ニュース速報\" bbs=\"news\" datname=\"1111111111\" host=\"hayabusa.2ch.net\"/>",
            "</favorite>",
        };

        [Fact]
        public void TabsAreReadFromSessionAndWrittenBackWithTheOtherLines()
        {
            // Tab lines are a thread URL, six numbers and a title; the section lines between them
            // are not tabs but must survive the save.
            Write("session.dat",
                SoftwareUrl + "\t0\t0\t800\t600\t0\t0\tA && B",
                "[Window]",
                "Pos\t0\t0\t800\t600",
                "http://hayabusa.2ch.net/test/read.cgi/news/1111111111/\t1\t2\t3\t4\t5\t6\tニュース");
            var tabs = new TabsGetter();
            tabs.Load(Dir);

            Assert.True(tabs.IsLoaded);
            var threads = tabs.GetTabThreads().ToList();
            Assert.Equal(new[] { "A & B", "ニュース" }, threads.Select(t => t.Title));
            Assert.Equal("1234567890", threads[0].Id);

            // Saving in reverse shows that the file follows the order passed in. Each tab gets 10,
            // 10, 830, 590, 1, 1 whatever was read, the title's ampersand is doubled again, and
            // the section lines follow the tabs.
            tabs.Save(threads.AsEnumerable().Reverse());
            Assert.Equal(new[]
            {
                "http://hayabusa.2ch.net/test/read.cgi/news/1111111111/\t10\t10\t830\t590\t1\t1\tニュース",
                SoftwareUrl + "\t10\t10\t830\t590\t1\t1\tA && B",
                "[Window]",
                "Pos\t0\t0\t800\t600",
            }, File.ReadAllLines(PathOf("session.dat"), ShiftJis));
        }

        [Fact]
        public void NoSessionFileLeavesTheTabsUnloaded()
        {
            var tabs = new TabsGetter();
            tabs.Load(Dir);
            Assert.False(tabs.IsLoaded);
        }

        [Fact]
        public void FavouritesKeepFoldersBoardsAndAngleBracketsThroughLoadAndSave()
        {
            Write("favorites.dat", Favorites);
            var favs = new FavsGetter();
            favs.LoadList(Dir);

            Assert.True(favs.IsLoaded);
            var threads = favs.GetFavThreads().ToList();
            Assert.Equal(2, threads.Count);
            // The escaped ampersand is decoded, while the raw brackets stay as they are in both
            // the title and the folder path.
            Assert.Equal("スレ <新> & 話", threads[0].Title);
            Assert.Equal("/ソフト <1>/", threads[0].Path);
            Assert.Equal(SoftwareUrl, threads[0].Uri.ToString());
            Assert.Equal("ソフトウェア板", threads[0].Board.Name);
            Assert.Equal("/", threads[1].Path);

            // The saved file keeps the raw brackets and the board item's bbs and host, and a
            // reload gives the same titles, paths and URIs.
            favs.Save(null);
            var saved = File.ReadAllText(PathOf("favorites.dat"), ShiftJis);
            Assert.Contains("name=\"ソフト <1>\"", saved);
            Assert.Contains("bbs=\"news\" host=\"hayabusa.2ch.net\"", saved);
            var again = new FavsGetter();
            again.LoadList(Dir);
            Assert.Equal(threads.Select(t => t.Title + t.Path + t.Uri), again.GetFavThreads().Select(t => t.Title + t.Path + t.Uri));
        }

        [Fact]
        public void BoardListGivesBoardsTheirCategoryAndDropsEmptyCategories()
        {
            Write("jane2ch.brd", BoardList);
            var reader = new BoardListReader(new FileInfo(PathOf("jane2ch.brd")));

            var board = reader.GetBoardById("software");
            Assert.Equal("egg.2ch.net", board.Host);
            Assert.Equal("ソフトウェア板", board.Name);
            Assert.Equal("ソフトウェア", board.Category.Name);
            // The category with no boards is dropped, and file order is kept.
            Assert.Equal(new[] { "ソフトウェア", "ニュース" }, reader.Categories.Select(c => c.Name));
            Assert.Null(reader.GetBoardById("unknown"));
            Assert.Null(reader.GetBoardById(null));
        }

        [Fact]
        public void IdxAndAbnGiveCountsPositionsAndMarkedPosts()
        {
            Write("jane2ch.brd", BoardList);
            var board = new BoardListReader(new FileInfo(PathOf("jane2ch.brd"))).GetBoardById("software");
            // The log is read from Logs/2ch/category/board name/key.idx, so the thread needs a
            // Board with a category. The third, fourth, seventh and second lines match the count,
            // position, state and last-modified asserted below, and last-read is expected as 100
            // with 120 counted and 20 on the eighth line.
            Write(Path.Combine("Logs", "2ch", "ソフトウェア", "ソフトウェア板", "1234567890.idx"),
                "スレ", "Sat, 01 Aug 2026 00:00:00 GMT", "120", "90", "", "http://egg.2ch.net/software", "2", "20", "", "", "", "", "0");
            // The expected posts 2 and 5 are the 1-based places of the two non-zero bytes.
            File.WriteAllBytes(PathOf(Path.Combine("Logs", "2ch", "ソフトウェア", "ソフトウェア板", "1234567890.abn")), new byte[] { 0, 8, 0, 0, 8 });
            IdxManager.setLogBaseFolder(Dir);

            var thread = new Thread(SoftwareUrl, "スレ") { Board = board };
            Assert.True(IdxManager.applyIdxInfo(thread));

            Assert.Equal(120, thread.LocalCount);
            Assert.Equal(90, thread.CurrentPosition);
            Assert.Equal(100, thread.LastReadPosition);
            Assert.Equal(2, thread.State);
            Assert.Equal("Sat, 01 Aug 2026 00:00:00 GMT", thread.LastModified);
            Assert.Equal(new[] { 2, 5 }, thread.Posts);

            var noCategory = new Thread(SoftwareUrl, "スレ");
            Assert.False(IdxManager.applyIdxInfo(noCategory));
            Assert.Equal(0, noCategory.LocalCount);
        }

        [Fact]
        public void LogBasePathSkipsBlankEntries()
        {
            Assert.Null(LogBasePathFinder.findPath(Dir));
            // Blank values are skipped, the first non-blank one is trimmed and used, and the
            // entries after it are ignored.
            Write("Jane2ch.ini", "[Path]", "LogBasePath=  ", "LogBasePath= D:\\ログ\\ ", "LogBasePath=E:\\");
            Assert.Equal("D:\\ログ\\", LogBasePathFinder.findPath(Dir));
        }
    }
}
