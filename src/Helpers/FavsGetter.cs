/*
 * Loads the favorites.dat bookmark tree into a parallel tree of items, turns it into a sync
 * request, merges a sync reply back into it and saves it. LoadList parses the file into _xdoc and
 * builds DirItem, ThreadItem and BoardItem wrappers that each hold their XElement inside that
 * document, so changes to those elements change what Save writes. createRequestXML walks the
 * wrapper tree and lets each item append its own request XML. Merge rebuilds both the wrapper
 * children and their XElements from the reply, reusing local items matched by folder name, board
 * URL or thread URI, and refills the thread list that GetFavThreads returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security;
using System.Windows;
using System.Xml.Linq;
using System.Collections;
using System.Collections.ObjectModel;
using JaneStyleSync2ch.ViewModels;
using JaneStyleSync2ch.Helpers;


namespace JaneStyleSync2ch.Helpers
{
    /// <summary>
    /// Base for a node of the favorites tree; xElement is the node's element in _xdoc, which
    /// mergeRecurse rewrites, and setXML appends the node's part of the sync request.
    /// </summary>
    abstract class Item
    {
        public abstract void setXML(StringBuilder sb, Dictionary<String,Thread> allThreads, bool syncPosts);
        public Item(XElement el)
        {
            xElement = el;
        }

        public XElement xElement { get; set; }
    }

    class DirItem : Item
    {
        public List<Item> Childs { get; private set; }
        public String Name { get; set; }

        public DirItem(XElement el) : base(el)
        {
            Childs = new List<Item>();
        }

        /// <summary>
        /// Writes an opening dir tag with the encoded, escaped folder name, then each child in list
        /// order, so the request keeps the nesting of the local folders.
        /// </summary>
        public override void setXML(StringBuilder sb, Dictionary<String, Thread> allThreads, bool syncPosts)
        {
            sb.AppendLine(String.Format("<dir name=\"{0}\">",
                SecurityElement.Escape(Crypt.encFolder(this.Name))));
            foreach (Item childItem in this.Childs)
            {
                childItem.setXML(sb, allThreads, syncPosts);
            }
            sb.AppendLine("</dir>");
        }
    }

    class ThreadItem : Item
    {
        public Thread Thread { get; set; }
        public ThreadItem(XElement el) : base(el)
        {
            
        }

        /// <summary>
        /// Registers the thread under its URI string before appending its XML; when that URI is
        /// already in allThreads the first entry is kept, so the map holds one thread per URI
        /// across the whole tree.
        /// </summary>
        public override void setXML(StringBuilder sb, Dictionary<string, Thread> allThreads, bool syncPosts)
        {
            Thread thread = this.Thread;
            if (!allThreads.ContainsKey(thread.Uri.ToString()))
            {
                allThreads[thread.Uri.ToString()] = thread;
            }
            sb.AppendLine(thread.toXML(syncPosts));

        }
    }

    class BoardItem : Item
    {
        public BoardItem(XElement el) : base(el)
        {

        }

        public override void setXML(StringBuilder sb, Dictionary<string, Thread> allThreads, bool syncPosts)
        {
            // Emits a self-closing bd element; url and title are first encoded with Crypt and then
            // XML-escaped, so any characters the encoding produces are escaped as well.
            sb.Append(String.Format("<bd url=\"{0}\" title=\"{1}\" />", SecurityElement.Escape(Crypt.encUrl(this.Url)), SecurityElement.Escape(Crypt.encTitle(this.Name, this.Url))));
        }

        public String Name { get; set; }
        public String Url { get; set; }
    }

    class FavsGetter
    {
        DirectoryInfo _appDir;

        XDocument _xdoc;
        DirItem _rootDirItem;


        public BoardListReader BoardListReader { get; set; }
        /// <summary>
        /// Threads in the favorites tree in the order they were found; LoadList appends to it and
        /// Merge clears and refills it.
        /// </summary>
        List<Thread> _threads = new List<Thread>();
        /// <summary>
        /// Filled by loadFoldersRecurse alongside _threads, one entry per thread found in the file.
        /// </summary>
        Dictionary<Thread, Item> _elementMap = new Dictionary<Thread, Item>();
        public IEnumerable<Thread> GetFavThreads()
        {
            return _threads;
        }


        public bool IsLoaded
        {
            get
            {
                // Both fields are set only after a successful parse in LoadList, so this is false
                // until then and stays false when favorites.dat is missing or fails to parse on
                // the first load.
                return _xdoc != null && _rootDirItem != null;
            }
        }

        // janestyle.jar の ThreadRequestXMLCreater#createXML
        internal void createRequestXML(StringBuilder sb, Dictionary<string, Thread> allThreads, bool SyncPosts)
        {
            // The root element itself emits no dir tag; only its children are written, so
            // top-level folders and items appear directly in the request.
            foreach (Item childItem in _rootDirItem.Childs)
            {
                childItem.setXML(sb, allThreads, SyncPosts);
            }
        }

        // Java 版では FavouriteLoader#load 
        public void LoadList(DirectoryInfo mainDir)
        {
            this._appDir = mainDir;
            // Without favorites.dat nothing is parsed and IsLoaded keeps its previous value;
            // _appDir is set either way, and Save builds its path from it.
            FileInfo favFile = mainDir.GetFiles("favorites.dat").FirstOrDefault();
            if (favFile != null)
            {
                try
                {
                    using (StreamReader sr = new StreamReader(favFile.FullName
                        , Encoding.GetEncoding("shift_jis")))
                    {
                        // Brackets inside quoted attribute values are turned into entities before
                        // parsing, because favorites.dat stores them raw and a raw < in an
                        // attribute value is not well-formed XML.
                        string sf = escapeNoXML(sr.ReadToEnd());
                        _xdoc = XDocument.Parse("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + sf);
                        _rootDirItem = new DirItem(_xdoc.Root);
                        // <bookmark>
                        foreach (XElement element in _rootDirItem.xElement.Elements())
                        {
                            // Every top-level element starts with path "/"; elements that are
                            // neither folder nor item come back null and are not added.
                            Item item = loadFoldersRecurse(element, "/");

                            if (item != null)
                            {
                                _rootDirItem.Childs.Add(item);
                            }
                        }


                    }


                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Scans from the end so that replacing one character with a longer entity never shifts the
        /// positions still to be visited. Each double quote toggles inTag, so between a pair of
        /// quotes &lt; and &gt; become &amp;lt; and &amp;gt; while markup outside quotes is kept;
        /// for example name="a&lt;b" becomes name="a&amp;lt;b".
        /// </summary>
        private string escapeNoXML(string sf)
        {
            bool inTag = false;
            for (int i = sf.Length - 1; i >= 0; i--)
            {
                char c = sf[i];
                if (inTag)
                {
                    if (c == '"')
                        inTag = false;
                    else if (c == '<')
                        sf = sf.Substring(0, i) + "&lt;" + sf.Substring(i + 1);
                    else if (c == '>')
                        sf = sf.Substring(0, i) + "&gt;" + sf.Substring(i + 1);
                }
                else
                {
                    if (c == '"')
                    {
                        inTag = true;
                    }
                }
            }
            return sf;
        }

        private Item loadFoldersRecurse(XElement element, String path)
        {
            // Returns a DirItem for folder, a BoardItem or ThreadItem for item, and null for
            // anything else. Children of a folder get the path extended by its name, so with path
            // "/" a folder A passes "/A/" to its children, and that string ends up in Thread.Path.
            if (element.Name == "folder")
            {
                DirItem dirItem = new DirItem(element);
                String name = dirItem.Name = Utils.attr(element, "name");

                Item item;
                foreach (XElement el in element.Elements())
                {
                    item = loadFoldersRecurse(el, path + name + "/");
                    if (item != null)
                    {
                        dirItem.Childs.Add(item);
                    }
                }

                return dirItem;
            }
            else if (element.Name == "item")
            {
                String name = Utils.attr(element, "name");
                String boardName = Utils.attr(element, "board");
                String bbs = Utils.attr(element, "bbs");
                String datname = Utils.attr(element, "datname");
                String host = Utils.attr(element, "host");

                if (String.IsNullOrEmpty(datname))
                {
                    return new BoardItem(element) { Name = name, Url = "http://" + host + "/" + bbs + "/" };
                }

                ThreadItem threadItem = new ThreadItem(element);
                // Threads are recorded in _threads and _elementMap as they are found, so
                // GetFavThreads lists them in document order.
                Thread thread = new Thread(name, bbs, boardName, datname, host);
                thread.Path = path;
                threadItem.Thread = thread;
                _threads.Add(thread);
                _elementMap[thread] = threadItem;
                return threadItem;
            }
            return null;
        }



        internal void Save(ObservableCollection<Thread> FavThreads)
        {
            // Depends on LoadList having set _appDir and _xdoc. FileMode.Truncate opens the
            // existing file and empties it, so it throws if favorites.dat no longer exists; the
            // document is written back in Shift_JIS, the encoding it was read in.
            FileInfo fileInfo = new FileInfo(_appDir.FullName + "\\favorites.dat");
            
            string saveString = _xdoc.ToString();
            // Undoes the escaping from escapeNoXML so the file goes back to holding raw brackets.
            // This also unescapes any "&lt;" or "&gt;" written by the XML serializer itself.
            saveString = saveString.Replace("&lt;", "<").Replace("&gt;", ">");
            using (StreamWriter writer = new StreamWriter(fileInfo.Open(FileMode.Truncate, FileAccess.Write), Encoding.GetEncoding("shift_jis")))
            {
                writer.Write(saveString);
            }

        }

        internal void Merge(XElement threadGroup, Dictionary<String, Thread> entities, Dictionary<string, Tuple<string,string>> boardEntities)
        {
            // The thread list is rebuilt from the remote tree, so threads that are only local drop
            // out of GetFavThreads, except those in folders the reply leaves unsynced.
            _threads.Clear();
            // Matching starts at the root DirItem, whose element is the document root, so the
            // whole _xdoc tree is rewritten to follow the reply.
            mergeRecurse(threadGroup, _rootDirItem, entities, boardEntities);
            
        }

        /// <summary>
        /// Adds every thread under dir, at any depth, to _threads without changing the tree; used
        /// for folders the reply marks as unsynced, whose local contents stay as they are.
        /// </summary>
        private void addThreads(DirItem dir)
        {
            foreach (Item item in dir.Childs)
            {
                if (item is ThreadItem)
                {
                    _threads.Add(((ThreadItem)item).Thread);
                }
                else if (item is DirItem)
                {
                    addThreads((DirItem)item);
                }
            }
        }

        private void mergeRecurse(XElement element, DirItem dir, Dictionary<String, Thread> entities,
            Dictionary<string, Tuple<string,string>> boardEntities)
        {
            // Indexes the current children by key before they are cleared: threads by URI string,
            // boards by URL, folders by name. On a duplicate key the later child wins and the
            // earlier one is not reused.
            Dictionary<String, DirItem> dirMap = new Dictionary<String, DirItem>();
            Dictionary<String, ThreadItem> threadMap = new Dictionary<String, ThreadItem>();
            Dictionary<String, BoardItem> boardMap = new Dictionary<String, BoardItem>();

            foreach (Item item in dir.Childs)
            {
                if (item is ThreadItem)
                {
                    threadMap[((ThreadItem)item).Thread.Uri.ToString()] = (ThreadItem)item;
                }
                else if (item is BoardItem)
                {
                    boardMap[((BoardItem)item).Url] = (BoardItem)item;
                }
                else
                {
                    dirMap[((DirItem)item).Name] = (DirItem)item;
                }
            }
            // Both the item list and the element's child nodes are emptied, so any local child the
            // reply does not mention is dropped. RemoveNodes also detaches the reused elements, so
            // adding them back below attaches the same XElement objects the items hold rather than
            // the copies LINQ to XML makes for an element that already has a parent.
            dir.Childs.Clear();
            dir.xElement.RemoveNodes();

            foreach (XElement childElement in element.Elements().ToList())
            {
                Item item = null;
                XElement newEl = null;

                if (childElement.Name == "dir")
                {
                    // Folder names arrive encoded and are decoded here; a name that decodes to
                    // null skips the folder.
                    String name = Crypt.decFolder(Utils.attr(childElement, "name"));
                    if (name == null) continue;
                    DirItem subDir;
                    // An existing local folder with the same name is reused along with its element
                    // and attributes; otherwise a new folder element is made and marked expanded.
                    if (dirMap.ContainsKey(name))
                    {
                        subDir = dirMap[name];
                        newEl = subDir.xElement;
                    }
                    else
                    {
                        newEl = new XElement("folder");
                        newEl.SetAttributeValue("name", name);
                        newEl.SetAttributeValue("expanded", "true");
                        subDir = new DirItem(newEl) { Name = name };
                    }
                    // Unless the reply marks the folder with s="n", its contents are merged
                    // recursively; an unsynced folder keeps its local children as they were and
                    // only contributes their threads to _threads.
                    if (Utils.attr(childElement, "s") != "n")
                    {     // sync="no"
                        mergeRecurse(childElement, subDir, entities, boardEntities);
                    }
                    else
                    {
                        addThreads(subDir);
                    }
                    item = subDir;
                }
                else if (childElement.Name == "bd")
                {
                    String id = Utils.attr(childElement, "id");
                    // A board entry needs an id known in boardEntities and a non-null URL;
                    // otherwise it is skipped.
                    if (id == null || !boardEntities.ContainsKey(id)) continue;
                    Tuple<string,string> boardTuple = boardEntities[id];
                    string url = boardTuple.Item1, title= boardTuple.Item2;
                    if (url == null) continue;
                    // A local board with the same URL is reused unchanged; the lookup uses the URL
                    // before the shitaraba rewrite below, so only new boards get the rewritten
                    // URL.
                    if (boardMap.ContainsKey(url))
                    {
                        item = boardMap[url];
                        newEl = item.xElement;
                    }
                    else
                    {
                        XElement xElement = new XElement("item");
                        newEl = xElement;
                        url = url.Replace("shitaraba.com", "livedoor.jp");
                        // For livedoor URLs the first path segment belongs to host and the second
                        // is bbs, so a path /a/b/ gives host {host}/a and bbs b; other URLs take
                        // the plain host and the first segment as bbs.
                        if (url.Contains("livedoor.jp"))
                        {
                            Uri uri = new Uri(url);
                            string[] strings = uri.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            newEl.SetAttributeValue("board", title);
                            newEl.SetAttributeValue("host", uri.Host + "/" + strings[0]);
                            newEl.SetAttributeValue("bbs", strings[1]);

                        }
                        else
                        {
                            Uri uri = new Uri(url);
                            string[] strings = uri.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            newEl.SetAttributeValue("board", title);
                            newEl.SetAttributeValue("host", uri.Host);
                            newEl.SetAttributeValue("bbs", strings[0]);
                        }
                        newEl.SetAttributeValue("name", title);

                        item = new BoardItem(xElement) { Name = title, Url = url };
                    }
                }
                else if (childElement.Name == "th")
                {
                    String id = Utils.attr(childElement, "id");
                    if (id == null) continue;
                    ThreadItem threadItem = null;
                    Thread thread = null;
                    bool stop = false;
                    // A thread entry is skipped when its id is missing or not present in entities.
                    if (!entities.ContainsKey(id)) continue;

                    // fav がスレ化されていた
                    Thread entityThread = entities[id];

                    // A local thread with the same URI keeps its item, element and Thread object,
                    // so the local state on that Thread survives the merge.
                    if (threadMap.ContainsKey(entityThread.Uri.ToString()))
                    {
                        threadItem = threadMap[entityThread.Uri.ToString()];
                        newEl = threadItem.xElement;
                        thread = threadItem.Thread;
                        stop = true;
                    }
                    // For a thread new to this folder, local idx and abn data are loaded into the
                    // Thread, and its Board is replaced by the board list's entry when the board
                    // id is known, so the new element can carry category, board, host and bbs;
                    // without a board only name and datname are set. BoardListReader must be set
                    // before Merge reaches such a thread.
                    if (!stop)
                    {
                        // toFav > setItem (result が true)
                        // createThreadFromFav > createBasePath

                        IdxManager.applyIdxInfo(entityThread);

                        Board board = this.BoardListReader.GetBoardById(entityThread.BoardId);
                        if (board != null)
                        {
                            entityThread.Board = board;
                        }

                        XElement xElement = new XElement("item");
                        newEl = xElement;

                        xElement.SetAttributeValue("name", entityThread.Title);
                        if (entityThread.Board != null)
                        {
                            if (entityThread.Board.Category != null)
                                xElement.SetAttributeValue("category", entityThread.Board.Category.Name);
                            xElement.SetAttributeValue("board", entityThread.Board.Name);
                            xElement.SetAttributeValue("host", entityThread.Board.Host);
                            xElement.SetAttributeValue("bbs", entityThread.Board.Id);
                        }
                        xElement.SetAttributeValue("datname", entityThread.Id);
                        threadItem = new ThreadItem(xElement) { Thread = entityThread };

                        thread = entityThread;
                    }
                    item = threadItem;
                    // Each matched thread, reused or new, is appended to _threads in reply order.
                    _threads.Add(thread);
                }

                dir.Childs.Add(item); // 元の順番を保存しない。。。
                // Element and item are added in the same step, keeping dir.Childs and the children
                // of dir.xElement in the same order.
                dir.xElement.Add(newEl);


            }

        }

    }
}
