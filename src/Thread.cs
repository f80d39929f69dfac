/*
 * Represents one tracked thread and its read state. The first constructor parses a thread URL into
 * server, board and thread key, with separate rules for several host layouts. The second builds
 * the URL from parts sent by a client. toXML exports the read state (local count, current and
 * last-read positions, marked post numbers), and Merge applies remote XML, first downloading the
 * log through FetchDat when it is shorter. While the local log is shorter than the remote count,
 * the remote values are held in the Sync* properties and toXML sends those. Equality and hashing
 * rest on Uri alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using JaneStyleSync2ch.Properties;
using JaneStyleSync2ch.Helpers;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Net;
using System.Security;

namespace JaneStyleSync2ch
{
    [DataContract(Name = "th")]
    public class Thread:INotifyPropertyChanged
    {
        /// <summary>
        /// These fields are serialized directly under short names, so deserialization bypasses the
        /// property setters and raises no change notifications.
        /// </summary>
        [DataMember(Name="e")]private bool _isSyncEnabled = true;
        [DataMember(Name = "t")]private string _title;
        [DataMember(Name = "le")]private bool _isLogSyncEnabled = false;

        /// <summary>
        /// Merge skips downloading when this equals ThreadState.problem.
        /// </summary>
        public int State { get; set; }
        /// <summary>
        /// Host tests here are substring matches, so any host containing the text counts,
        /// subdomains included.
        /// </summary>
        public bool IsMachi
        {
            get
            {
                return Uri.Host.Contains("machi.to");
            }
        }
        public bool IsLivedoor
        {
            get
            {
                return Uri.Host.Contains("livedoor.jp") || Uri.Host.Contains("jbbs.shitaraba.net");
            }
        }
        public bool Is2ch
        {
            get
            {
                return Uri.Host.Contains("2ch.net");
            }
        }
        public bool IsBBSPink
        {
            get
            {
                return Uri != null && Uri.Host.Contains("bbspink.com");
            }
        }

        /// <summary>
        /// An unparsable URL is replaced by a placeholder, and Server is then reset to the host.
        /// The host decides how the path segments are read, and each branch strips the trailing
        /// slash that Uri.Segments keeps on every segment but the last.
        /// </summary>
        public Thread(string url, string title):this()
        {
            Title = title;
            CurrentPosition = 0;
            LastReadPosition = 0;
            IsSyncEnabled = true;
            IsLogSyncEnabled = false;
            
            try 
            {
                Uri = new Uri(url);
            }
            catch(UriFormatException)
            {
                // Keeps Uri non-null after construction. The Server value set in this block is
                // overwritten right after by Uri.Host.
                Uri = new Uri("http://unknown.2ch.net/test/read.cgi/board/1348453140/");
                BoardId = "board";
                Server = "unkown.2ch.net";
            }
            Server = Uri.Host;
            // For a shitaraba host, segment 3 is appended to Server and also becomes BoardName,
            // segment 4 is BoardId and segment 5 is Id. Too few segments throw
            // IndexOutOfRangeException, which is swallowed and leaves only the fields already set.
            if (Uri.Host.Contains("livedoor.jp") || Uri.Host.Contains("jbbs.shitaraba.net"))
            {
                try{
                    // したらば
                    string server = Uri.Segments[3];
                    // segments  : "/","bbs/","read.cgi/","sakawa/","syanari/","1303125900/"
                    Server = Uri.Host + "/" + server.Substring(0,server.Length-1);
                    BoardId = Uri.Segments[4].Substring(0, Uri.Segments[4].Length - 1);
                    BoardName = server.Substring(0, server.Length - 1);
                    Id = Uri.Segments[5].Substring(0, Uri.Segments[5].Length - 1);
                }
                catch(IndexOutOfRangeException) {
                }catch(NullReferenceException)
                {
                }
            }
            else if (Uri.Host.Contains(".machi.to"))
            {
                try{
                    // Machi
                    var segment = Uri.Segments[3];
                    BoardId = segment.Substring(0, segment.Length - 1);
                    segment = Uri.Segments[4];
                    Id = segment.Substring(0, segment.Length - 1);
                }
                catch (IndexOutOfRangeException)
                {
                }
                catch (NullReferenceException)
                {
                }
            }
            else if (Uri.Segments.Length > 5 && Uri.Host.Contains(".2ch.") && Uri.Segments[2] == "kako/" && Uri.Segments[3].Length == 5)
            {
                Server = Uri.Host;
                BoardId = Uri.Segments[1].TrimEnd('/');
                Id = Uri.Segments[5].Split('.')[0];
            }
            else if(Uri.Segments.Length > 4)
            {
                try
                {
                    // 2ch
                    string host = "";
                    var index = 0;
                    foreach (var seg in Uri.Segments)
                    {
                        if (seg == "test/") break;
                        index++;
                        if (seg != "/")
                        {
                            host += "/" + seg.Substring(0, seg.Length - 1);
                        }
                    }
                    Server += host;

                    var segment = Uri.Segments[index + 2];
                    BoardId = segment.Substring(0, segment.Length - 1);
                    segment = Uri.Segments[index + 3];
                    Id = segment.Substring(0, segment.Length - 1);
                }
                catch (IndexOutOfRangeException)
                {
                }
                catch (NullReferenceException)
                {
                }
            }
            // Built from whatever BoardId and Server were reached. BoardId is still null if no
            // branch set it.
            this.Board = new Board(BoardId, Server);
        }

        /// <summary>
        /// クライアントからのリクエスト用
        /// </summary>
        public Thread(string name, string board, string boardName, string datname, string host):this()
        {
            // The default layout is host/test/read.cgi/board/key/, which shitaraba and machi hosts
            // replace below.
            string url = "http://" + host + "/test/read.cgi/" + board + "/" + datname + "/";
            this.Board = new Board(board, host);
            this.Board.Name = boardName;

            if (host.Contains("livedoor.jp") || host.Contains("jbbs.shitaraba.net"))
            {
                // したらば
                var hosts = host.Split('/');
                string s = "";
                string n = "";
                if (hosts.Length > 1)
                {
                    s = hosts[0];
                    n = hosts[1];
                }
                BoardName = n;
                url = "http://" + s + "/bbs/read.cgi/" 
                    + n + "/" 
                    + board + "/"
                    + datname + "/";
            }
            else if (host.Contains("machi.to"))
            {
                // Machi
                url = "http://" + host + "/bbs/read.cgi/" 
                    + board + "/"
                    + datname + "/";
            }
            try
            {
                Uri = new Uri(url);
            }
            catch (UriFormatException)
            {
                // On a malformed URL, the placeholder keeps the given board and key, and Server
                // becomes the placeholder host.
                Uri = new Uri("http://unknown.2ch.net/test/read.cgi/"+board+"/"+datname+"/");
                host = "unknown.2ch.net";
            }
            Title = name;
            BoardId = board;
            Server = host;
            Id = datname;
        }

        public Thread()
        {
            // Both other constructors chain here, so Posts is non-null for any instance they
            // create.
            Posts = new List<int>();
        }

        public string BoardId { get; set; }
        
        public string Id { get; set; }
        
        public string Server { get; set; }
        
        public bool becomeUnreadByUpdate { get; set; }

        /// <summary>
        /// The identity used by Equals and GetHashCode. It can be set only inside this class.
        /// </summary>
        [DataMember]
        public Uri Uri { get; private set; }

        public bool IsSyncEnabled
        {
            get
            {
                return _isSyncEnabled;
            }
            set
            {
                _isSyncEnabled = value;
                notifyPropertyChanged("IsSyncEnabled");
            }
        }

        private void notifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public bool IsLogSyncEnabled
        {
            get
            {
                return _isLogSyncEnabled;
            }
            set
            {
                // Notifies only on a real change, whereas IsSyncEnabled notifies on every set.
                if (_isLogSyncEnabled != value)
                {
                    _isLogSyncEnabled = value;
                    notifyPropertyChanged("IsLogSyncEnabled");
                }
            }
        }

        private bool _isLoading;

        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                if (_isLoading == value)
                {
                    // 変化がない時は通知しない
                    return;
                }
                _isLoading = value;
                notifyPropertyChanged("IsLoading");
            }
        }

        public string Line { get; set; }
        
        public List<int> Posts { get; set; }

        public string Title { get { return _title; } set { _title = value; } }

        public Board Board { get; set; }

        public string toXML(bool syncPosts)
        {
            var url = Uri.ToString();
            var read = "";
            // Positions are sent only when a last-read position exists (not -1) and at least two
            // posts are held locally. now goes out one-based as CurrentPosition + 1, and Merge
            // subtracts one when reading it back.
            if (LastReadPosition == -1 || LocalCount < 2)
            {
                read = "";
            }
            else
            {
                read = string.Format("read=\"{0}\" now=\"{1}\" count=\"{2}\"", Crypt.encRead(LastReadPosition, url), Crypt.encNow(CurrentPosition + 1, url), Crypt.encCount(LocalCount, url));
            }
            // While dummy sync is on, the stored remote values are sent instead of the positions
            // in the shorter local log.
            if (UseDummySync)
            {
                read = SyncLastReadPosition == -1 ? "" : string.Format("read=\"{0}\" now=\"{1}\" count=\"{2}\"", Crypt.encRead(SyncLastReadPosition, url), Crypt.encNow(SyncCurrentPosition + 1, url), Crypt.encCount(SyncCount, url));
            }
            
            var posts = "";
            // Post numbers are sent only when requested and the list is non-empty. The encoded
            // list is XML-escaped for use as an attribute value.
            if (syncPosts && Posts.Count > 0)
            {
                posts = "rl_post=\"" + System.Security.SecurityElement.Escape(Crypt.encPosts(Posts, url))+"\"";
            }
            // URL and title pass through Crypt with the URL and are XML-escaped. exclude="true"
            // marks a thread whose sync is disabled, and empty parts only leave extra spaces.
            return string.Format("<thread url=\"{0}\" title=\"{1}\" {2} {3} {4} />", 
                System.Security.SecurityElement.Escape(Crypt.encUrl(url)),
                System.Security.SecurityElement.Escape(Crypt.encTitle(Title, url)),
                read,
                IsSyncEnabled ? "" :"exclude=\"true\"",
                posts);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            // Uri's equality operator compares the values, so two threads with equal URLs are
            // equal.
            return ((Thread)obj).Uri == Uri;
        }

        public override int GetHashCode()
        {
            return Uri.GetHashCode();
        }

        /// <summary>
        /// Returns def when the attribute is absent, so optional attributes need no null checks.
        /// </summary>
        private string attr(XElement el, string name, string def="")
        {
            var attr = el.Attribute(name);

            return attr == null ? def : attr.Value;
        }

        /// <summary>
        /// スレッドをクラウドからマージ
        /// </summary>
        public void Merge(XElement thread, bool fetchDat, bool canUseKuma, DirectoryInfo appDir, Action<string> action)
        {
            // A missing url or s attribute throws here. s="n" leaves the thread untouched, s="a"
            // adds remote post numbers to the local ones, and any other value replaces them.
            var url = Crypt.decUrl(thread.Attribute("url").Value);
            var s = thread.Attribute("s");
            if (s.Value == "n")
            {
                return;
            }
            var read = Crypt.decRead(attr(thread, "read", ""), url);
            var now = Crypt.decNow(attr(thread, "now", ""), url);
            var count = Crypt.decCount(attr(thread, "count", ""), url);
            var posts = attr(thread, "rl_post", null);
            int val = 0;
            // Absent or unparsable values become 0. now arrives one-based, so now="15" gives dNow
            // 14.
            var dRead = int.TryParse(read, out val) ? val : 0;
            var dNow = int.TryParse(now, out val) ? val - 1 : 0;
            var dCount = int.TryParse(count, out val) ? val : 0;
            // A log shorter than the remote count or read position is downloaded first, unless
            // State is ThreadState.problem.
            if (State != ThreadState.problem && (LocalCount < dCount || LocalCount < dRead))
            {
                // The download needs fetchDat and a host. When given, action is called with Title
                // just before FetchDat.
                if (fetchDat && Uri != null && Uri.Host != null)
                {
                    if (action != null)
                    {
                        action(Title);
                    }
                    FetchDat(canUseKuma);
                }
            }
            if (posts != null)
            {
                var readPosts = Crypt.decPosts(posts, url);

                // When replacing, each old post's AbnList entry is reset to 0 before Posts is
                // cleared, so no old marks remain.
                if (s.Value != "a")
                {
                    // 上書き
                    foreach (var n in Posts)
                    {
                        setAbnValue(n, 0);
                    }
                    Posts.Clear();
                }
                foreach (var post in readPosts)
                {
                    // Post numbers are one-based, so values below 1 are dropped, and numbers
                    // already held are not added again.
                    if (post < 1 || Posts.Contains(post))
                    {
                        continue;
                    }
                    Posts.Add(post);
                    // Each newly added post gets its AbnList entry set to 8; clearing writes 0.
                    setAbnValue(post, 8);
                }
            }
            // If the remote count still exceeds the local log after any download, the remote
            // values go into the Sync* properties and the positions are clamped to the local log.
            // For example, LocalCount 50, dCount 80, dRead 70 and dNow 69 give LastReadPosition 50
            // and CurrentPosition 49.
            if (LocalCount < dCount)
            {
                UseDummySync = true;
                SyncCurrentPosition = dNow;
                SyncLastReadPosition = dRead;
                SyncCount = dCount;
                if (LocalCount < dRead)
                {
                    LastReadPosition = LocalCount;
                }
                else
                {
                    LastReadPosition = dRead;
                }
                if (dNow + 1 < LocalCount)
                {
                    CurrentPosition = dNow;
                }
                else
                {
                    CurrentPosition = LocalCount - 1;
                }
            }
            else
            {
                // Otherwise the remote positions are taken as they are, and dummy sync is switched
                // off.
                UseDummySync = false;
                CurrentPosition = dNow;
                LastReadPosition = dRead;
            }
            // Tells IdxManager.Write whether post numbers came with the remote entry.
            IdxManager.Write(this, posts != null);
        }

        /// <summary>
        /// Stores one post's flag at index postNum - 1 and pads with zeros up to it. Numbers above
        /// both LocalCount and the list length are ignored. For example, LocalCount 10 with an
        /// empty list and postNum 4 gives [0,0,0,v], while postNum 11 does nothing.
        /// </summary>
        private void setAbnValue(int postNum, byte value)
        {
            if (AbnList == null)
            {
                AbnList = new List<byte>();
            }
            if (postNum < 1 || postNum > Math.Max(LocalCount, AbnList.Count))
            {
                return;
            }
            if (AbnList.Count <= postNum - 1)
            {
                for (int i = AbnList.Count; i <= postNum - 1; i++)
                {
                    AbnList.Add(0);
                }
            }
            AbnList[postNum - 1] = value;
        }

        public void FetchDat(bool useKuma)
        {
            // IsLoading raises PropertyChanged around the download. Any exception from the
            // download is discarded, and IsLoading is reset in both cases.
            this.IsLoading = true;
            try
            {
                var tu = new ThreadUpdater();
                tu.loadFromInternet(this, useKuma, false);
            }
            catch
            {
            }
            this.IsLoading = false;
        }
        
        /// <summary>
        /// Copies state from another instance of the same thread. If the other holds dummy-sync
        /// values and this log now has at least SyncCount posts, dummy sync ends: the larger
        /// last-read position wins, and the current position takes the synced value only if it has
        /// not moved. Otherwise the remote count is adopted, each position taking the larger value.
        /// The two sync flags are always copied.
        /// </summary>
        public void ImportFrom(Thread thread)
        {
            if (thread.UseDummySync)
            {
                if (LocalCount >= thread.SyncCount)
                {
                    UseDummySync = false;
                    LastReadPosition = LastReadPosition < thread.SyncLastReadPosition ? thread.SyncLastReadPosition : LastReadPosition;
                    CurrentPosition = CurrentPosition == thread.CurrentPosition ? thread.SyncCurrentPosition : CurrentPosition;
                }
                else if (thread.UseDummySync)
                {
                    UseDummySync = true;
                    SyncCount = thread.SyncCount;
                    SyncLastReadPosition = LastReadPosition > thread.SyncLastReadPosition ? LastReadPosition : thread.SyncLastReadPosition;
                    SyncCurrentPosition = CurrentPosition > thread.SyncCurrentPosition ? CurrentPosition : thread.SyncCurrentPosition;
                }
            }
            IsSyncEnabled = thread.IsSyncEnabled;
            IsLogSyncEnabled = thread.IsLogSyncEnabled;
        }

        /// <summary>
        /// Set by Merge while the local log is shorter than the remote count. The Sync* properties
        /// then hold the last remote positions and count.
        /// </summary>
        [DataMember(Name = "dm")]
        public bool UseDummySync { get; set; }

        [DataMember(Name = "fc")]
        public int SyncCurrentPosition { get; set; }

        [DataMember(Name = "fl")]
        public int SyncLastReadPosition { get; set; }

        [DataMember(Name = "sc")]
        public int SyncCount { get; set; }

        /// <summary>
        /// Number of posts held locally. toXML needs at least 2 to send positions, and getDatUrl
        /// starts range requests after it.
        /// </summary>
        [DataMember(Name = "ap")]
        public int LocalCount { get; set; }

        [DataMember(Name = "fw")]
        public int CurrentPosition { get; set; }

        [DataMember(Name = "lr")]
        public int LastReadPosition { get; set; }

        [DataMember(Name = "lm")]
        public string LastModified { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Path { get; set; }

        public List<string> idxLines { get; set; }

        internal string getDatUrl()
        {
            //http://jbbs.shitaraba.net/bbs/rawmode.cgi/netgame13/10229/1278673174/1-
            if (IsLivedoor)
            {
                // Shitaraba and machi request posts from LocalCount + 1 onward, so LocalCount 100
                // gives a URL ending 101-. Other hosts always get the whole .dat file.
                return "http://jbbs.shitaraba.net/bbs/rawmode.cgi/" + BoardName + "/" + BoardId + "/" + Id + "/" + (LocalCount + 1) + "-";
            }
            if (IsMachi)
            {
                return "http://" + Server + "/bbs/read.cgi/" + BoardId + "/" + Id + "/" + (LocalCount + 1) + "-";
            }
            return "http://" + Server + "/" + BoardId + "/dat/" + Id + ".dat";
        }

        internal string getKumaUrl()
        {
            // Built from Server, BoardId and Id, and echoed to the console before being returned.
            var url = "http://" + Server + "/test/offlaw2.so?shiro=kuma&bbs=" + BoardId + "&key=" + Id + "&sid=ERROR";
            Console.WriteLine(url);
            return url;
        }

        internal bool CanAppend(HttpStatusCode responseCode)
        {
            // Only a 200 response to an ordinary dat URL counts as a whole file. Every other case,
            // including machi and shitaraba ranges or another status code, may be appended.
            bool isWholeDat = !IsLivedoor && !IsMachi && responseCode == HttpStatusCode.OK;
            return !isWholeDat;
        }

        internal Encoding getEncoding()
        {
            // Code page 932 is Shift_JIS. Shitaraba logs are decoded as EUC-JP instead.
            return !IsLivedoor ? Encoding.GetEncoding(932) : Encoding.GetEncoding("EUC-JP");
        }

        internal int getCount(int count, string lastLine)
        {
            // For machi and shitaraba, the count is the number before the first '<' of the last
            // line, so "123<>..." gives 123. If that does not parse, or for other hosts, the
            // passed count is returned.
            if ((IsMachi || IsLivedoor) && lastLine != null)
            {
                var split = lastLine.Split('<');
                int lastNumber;
                if (split.Length > 0 && int.TryParse(split[0], out lastNumber))
                {
                    return lastNumber;
                }
            }
            return count;
        }

        /// <summary>
        /// One byte per post at index postNum - 1, created on first use by setAbnValue.
        /// </summary>
        public List<byte> AbnList { get; set; }

        public string BoardName { get; set; }
        
    }
}
