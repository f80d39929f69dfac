/*
 * Checks how Thread turns a read.cgi, kako or bbs URL, or a favourite's host with board and key,
 * into server, board id, key and download URL, and how it treats a fetched response. Each test
 * builds Thread objects from literal data and compares their properties and method results, with
 * no state shared between tests. Download URLs are compared only after LocalCount is set to 10.
 */
using System.Net;
using Xunit;

namespace JaneStyleSync2ch.Tests
{
    /// <summary>
    /// How a thread's URL, or a favourite's host, gives the server, board and key that the dat
    /// download asks for.
    /// </summary>
    public class ThreadUrlTests
    {
        [Theory]
        [InlineData("http://egg.2ch.net/test/read.cgi/software/1234567890/", "egg.2ch.net", "software", "1234567890",
            "http://egg.2ch.net/software/dat/1234567890.dat")]
        [InlineData("http://example.com/sub/test/read.cgi/board/1234567890/l50", "example.com/sub", "board", "1234567890",
            "http://example.com/sub/board/dat/1234567890.dat")]
        [InlineData("http://pc.2ch.net/software/kako/1000/10001/1000123456.html", "pc.2ch.net", "software", "1000123456",
            "http://pc.2ch.net/software/dat/1000123456.dat")]
        [InlineData("http://hokkaido.machi.to/bbs/read.cgi/hokkaidou/1234567890/", "hokkaido.machi.to", "hokkaidou", "1234567890",
            "http://hokkaido.machi.to/bbs/read.cgi/hokkaidou/1234567890/11-")]
        [InlineData("http://jbbs.shitaraba.net/bbs/read.cgi/game/12345/1278673174/", "jbbs.shitaraba.net/game", "12345", "1278673174",
            "http://jbbs.shitaraba.net/bbs/rawmode.cgi/game/12345/1278673174/11-")]
        public void UrlGivesServerBoardKeyAndDatUrl(string url, string server, string board, string key, string datUrl)
        {
            // With LocalCount at 10, the machi and shitaraba expectations end in 11-, one past the
            // local count, while the 2ch and kako cases expect a plain .dat URL.
            var thread = new Thread(url, "t") { LocalCount = 10 };

            Assert.Equal(server, thread.Server);
            Assert.Equal(board, thread.BoardId);
            Assert.Equal(key, thread.Id);
            Assert.Equal(datUrl, thread.getDatUrl());
        }

        [Theory]
        [InlineData("egg.2ch.net", "http://egg.2ch.net/test/read.cgi/software/1234567890/")]
        [InlineData("hokkaido.machi.to", "http://hokkaido.machi.to/bbs/read.cgi/software/1234567890/")]
        [InlineData("jbbs.shitaraba.net/game", "http://jbbs.shitaraba.net/bbs/read.cgi/game/software/1234567890/")]
        public void FavouriteHostGivesTheSameUrlAsTheTab(string host, string url)
        {
            // The host alone carries any subpath, so for shitaraba the category game sits in the
            // host and the board software follows it in the built URL.
            var thread = new Thread("t", "software", "板", "1234567890", host);

            Assert.Equal(url, thread.Uri.ToString());
            var tab = new Thread(url, "t") { LocalCount = 10 };
            thread.LocalCount = 10;
            Assert.Equal(tab.getDatUrl(), thread.getDatUrl());
            // The favourite and the tab built from its URL are expected to compare equal as whole
            // threads.
            Assert.Equal(tab, thread);
        }

        [Fact]
        public void WholeDatReplacesAndPostNumbersCountOnlyOutside2ch()
        {
            var twoCh = new Thread("http://egg.2ch.net/test/read.cgi/software/1234567890/", "t");
            var machi = new Thread("http://hokkaido.machi.to/bbs/read.cgi/hokkaidou/1234567890/", "t");

            // For 2ch, a 200 answer is expected to replace the local dat, and only 206 may be
            // appended.
            Assert.False(twoCh.CanAppend(HttpStatusCode.OK));
            Assert.True(twoCh.CanAppend(HttpStatusCode.PartialContent));
            Assert.True(machi.CanAppend(HttpStatusCode.OK));
            // For a 2ch thread the passed count 5 is kept. Machi takes the leading 57 from the
            // line, and with no leading number it falls back to 5.
            Assert.Equal(5, twoCh.getCount(5, "57<>name<>"));
            Assert.Equal(57, machi.getCount(5, "57<>name<>"));
            Assert.Equal(5, machi.getCount(5, "name<>"));
        }
    }
}
