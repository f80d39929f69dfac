/*
 * Loads the local client's tab and favorite thread lists into observable collections and syncs
 * them with a remote server by posting one XML request and merging the XML reply. The constructor
 * reads saved settings and the command line, then parseThreadsInfo builds the lists from the board
 * file, tab data and favorite data beside the executable. With the auto switch it starts a sync at
 * once. syncMain opens a progress dialog and runs sync on a background thread. sync builds and
 * sends the request, hands the reply to parseResponseDoc to rebuild both lists, then saves threads
 * and settings. Every dialog and collection change from that thread goes through the dispatcher,
 * and _shouldSetUrlArg, set during parsing, decides what finishAndLaunchJane passes to the
 * relaunched executable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;
using System.Security;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using JaneStyleSync2ch.Helpers;
using JaneStyleSync2ch.Views;

namespace JaneStyleSync2ch.ViewModels
{
    internal class MainWindowVm : ViewModelBase
    {
        /// <summary>
        /// Set by the constructor, so Current returns the most recently constructed instance.
        /// </summary>
        private static MainWindowVm _instance;
        private DirectoryInfo _appDir;
        private LocalData _localData;
        private TabsGetter _tabsGetter;
        private FavsGetter _favsGetter;
        private BoardListReader _boardListReader;
        /// <summary>
        /// Value following a "-host" argument; when null, sync posts to its built-in default host.
        /// </summary>
        private string _host;
        private DirectoryInfo _logBaseFolder;
        /// <summary>
        /// Set when any command-line argument contains the substring "auto". It makes the
        /// constructor sync immediately and makes a successful sync relaunch the executable.
        /// </summary>
        private bool _auto;
        /// <summary>
        /// Value following a "-url" argument; finishAndLaunchJane passes it as the relaunch
        /// argument while _shouldSetUrlArg is true.
        /// </summary>
        private string _restartUrl;
        /// <summary>
        /// Starts true; parseResponseDoc sets it false when the server replaces the tab list, and
        /// back to true if this URL is among the new tabs.
        /// </summary>
        private bool _shouldSetUrlArg = true;
        private SaveData _saveData;
        private bool _isTabSyncEnabled = true;
        private bool _isFavSyncEnabled;
        private bool _fetchdat;
        private bool _fetchShitaraba;
        private bool _fetchMachi;
        private bool _useCrypt;
        private bool _useKuma;
        /// <summary>
        /// Zero-based; the request attribute crypt_level and Crypt.setKey both receive this value
        /// plus one.
        /// </summary>
        private int _cryptLevelIndex;
        private bool _syncPosts;
        private bool _addFavToTab;
        private string _janeStyleExePath;
        private string _status;
        private bool _isSync;
        /// <summary>
        /// Set by any argument containing "debug". When on, sync writes the request XML to a file
        /// and OpenAppDirCommand also opens the folder returned by App.CreateFolder.
        /// </summary>
        private bool _debug;

        public string Id { get; set; }

        public string Password { get; set; }

        public ObservableCollection<Thread> TabThreads { get; private set; }
        public ObservableCollection<Thread> FavThreads { get; private set; }

        public bool IsTabSyncEnabled
        {
            get { return _isTabSyncEnabled; }

            set
            {
                if (_isTabSyncEnabled == value)
                {
                    return;
                }
                _isTabSyncEnabled = value;
                OnPropertyChanged("IsTabSyncEnabled");
            }
        }

        public bool IsFavSyncEnabled
        {
            get { return _isFavSyncEnabled; }

            set
            {
                if (_isFavSyncEnabled == value)
                {
                    return;
                }
                _isFavSyncEnabled = value;
                OnPropertyChanged("IsFavSyncEnabled");
                
            }
        }
        
        public bool FetchDat
        {
            get { return _fetchdat; }

            set
            {
                if (_fetchdat == value)
                {
                    return;
                }
                _fetchdat = value;
                OnPropertyChanged("FetchDat");                
            }
        }

        public bool FetchShitaraba
        {
            get { return _fetchShitaraba; }

            set
            {
                if (_fetchShitaraba == value)
                {
                    return;
                }
                _fetchShitaraba = value;
                OnPropertyChanged("FetchShitaraba");                
            }
        }
        
        
        public bool FetchMachi
        {
            get { return _fetchMachi; }

            set
            {
                if (_fetchMachi == value)
                {
                    return;
                }
                _fetchMachi = value;
                OnPropertyChanged("FetchMachi");                
            }
        }

        /// <summary>
        /// Not stored in save data: the constructor sets it to true and a "nossl" argument clears
        /// it. sync uses it to choose between the https and http schemes.
        /// </summary>
        public bool UseSSL { get; set; }
        
        
        public bool UseCrypt
        {
            get { return _useCrypt; }

            set
            {
                if (_useCrypt == value)
                {
                    return;
                }
                    _useCrypt = value;
                    OnPropertyChanged("UseCrypt");
                
            }
        }

        public bool UseKuma
        {
            get { return _useKuma; }

            set
            {
                if (_useKuma == value)
                {
                    return;
                }
                _useKuma = value;
                OnPropertyChanged("UseKuma");
            }
        }

        public string CryptPass { get; set; }

        public int CryptLevelIndex
        {
            get { return _cryptLevelIndex; }

            set
            {
                if (_cryptLevelIndex == value)
                {
                    return;
                }

                _cryptLevelIndex = value;
                OnPropertyChanged("CryptLevelIndex");
            }
        }

        
        public bool SyncPosts
        {
            get { return _syncPosts; }

            set
            {
                if (_syncPosts == value)
                {
                    return;
                }
                _syncPosts = value;
                OnPropertyChanged("SyncPosts");
            }
        }

        public bool AddFavToTab
        {
            get { return _addFavToTab; }

            set
            {
                if (_addFavToTab == value)
                {
                    return;
                }
                _addFavToTab = value;
                OnPropertyChanged("AddFavToTab");
            }
        }

        public string JaneStyleExePath
        {
            get { return _janeStyleExePath; }

            set
            {
                if (_janeStyleExePath == value)
                {
                    return;
                }
                _janeStyleExePath = value;
                // A non-empty path recomputes _appDir and the log folder. Exceptions, for example
                // from a path with invalid characters, are swallowed and leave the previous
                // _appDir in place. Change notification is raised either way.
                if (!String.IsNullOrEmpty(_janeStyleExePath))
                {
                    try
                    {
                        FileInfo fi = new FileInfo(_janeStyleExePath);
                        _appDir = fi.Directory;
                        loadLogBaseFolder();
                                                    
                    }
                    catch(Exception)
                    {                        
                    }                    
                } 
                OnPropertyChanged("JaneStyleExePath");
            }
        }

        public string Status
        {
            get { return _status; }

            set
            {
                if (_status == value)
                {
                    return;
                }
                _status = value;
                OnPropertyChanged("Status");
            }
        }

        public static MainWindowVm Current
        {
            get { return _instance; }
        }

        public bool IsSync
        {
            get
            {
                return _isSync;
            }
            set
            {
                if (_isSync == value)
                {
                    return;
                }
                _isSync = value;
                OnPropertyChanged("IsSync");
            }
        }

        /// <summary>
        /// Read by SyncCommand. It is true only when no sync is running, the executable exists, and
        /// both getters have been created and report loaded data. parseThreadsInfo replaces the
        /// getters, so an early return there leaves at least one getter unloaded and sync disabled.
        /// </summary>
        public bool CanSync
        {
            get
            {
                return (!_isSync && HasValidEXE && _tabsGetter!= null  && _tabsGetter.IsLoaded 
                        && _favsGetter != null && _favsGetter.IsLoaded);
            }
        }

        public bool HasValidEXE
        {
            get
            {
                // File.Exists is false for a directory or a path that cannot be accessed, so only
                // an existing file counts.
                return !String.IsNullOrEmpty(JaneStyleExePath) && File.Exists(JaneStyleExePath);
            }
        }

        public MainWindowVm()
        {
            // Published before any settings are applied, so Current is already non-null while the
            // remaining setup runs.
            _instance = this;

            _saveData = SaveData.OpenSaveData();            
            _localData = new LocalData();
            TabThreads = new ObservableCollection<Thread>();
            FavThreads = new ObservableCollection<Thread>();

            // The two enable flags come from LocalData; every other setting comes from SaveData.
            IsTabSyncEnabled = _localData.IsTabSyncEnabled;
            IsFavSyncEnabled = _localData.IsFavSyncEnabled;
            Id = _saveData.Id;
            Password = _saveData.Password;
            JaneStyleExePath = _saveData.JaneStyleExePath;
            FetchDat = _saveData.FetchDat;
            FetchShitaraba = _saveData.FetchShitaraba.Value;
            FetchMachi = _saveData.FetchMachi.Value;
            SyncPosts = _saveData.SyncPosts;
            UseCrypt = _saveData.UseCrypt;
            CryptPass = _saveData.CryptPass;
            // Save data stores the negated flag, so a missing or false KumaDisabled means UseKuma
            // is on.
            UseKuma = !_saveData.KumaDisabled;
            CryptLevelIndex = _saveData.CryptLevelIndex;
            AddFavToTab = _saveData.AddFavToTab;
                        
            
            UseSSL = true;                
            // Allows five concurrent connections per host, the same number as the merge tasks
            // parseResponseDoc runs in parallel.
            ServicePointManager.DefaultConnectionLimit = 5;            

            if (JaneStyleExePath != null && !String.IsNullOrEmpty(JaneStyleExePath))
            {
                try {
                    FileInfo fi = new FileInfo(JaneStyleExePath);
                    _appDir = fi.Directory;
                } catch (Exception) {}
                
            }
            // option holds the previous argument, so a value is taken from the argument that
            // follows its switch. For example, "app.exe -url X auto" gives _restartUrl = X and
            // _auto = true. The other switches are substring matches on any argument, including
            // the first one, which is the program path.
            string[] args = Environment.GetCommandLineArgs();
            String option = null;
            foreach (string arg in args)
            {
                if (option == "-url")
                {
                    _restartUrl = arg;
                }
                else if (option == "-host")
                {
                    _host = arg;
                }
                if (arg.Contains("debug"))
                {
                    _debug = true;
                }
                if (arg.Contains("auto"))
                {
                    _auto = true;
                }
                if (arg.Contains("nossl"))
                {
                    UseSSL = false;
                }
                option = arg;
            }
            

            // Threads are read only when the executable exists. Auto sync additionally needs
            // CanSync, so a missing board file or Logs folder cancels it.
            if (HasValidEXE)
            {
                parseThreadsInfo();                
                if(_auto && CanSync)
                {
                    syncMain();
                }
            }
        }
        
        /// <summary>
        /// Rebuilds both collections from disk. The getters are replaced before any check, so an
        /// early return leaves empty lists and CanSync false. Each loaded thread gets its board
        /// (when it has a board id), its idx information and its locally stored flags.
        /// </summary>
        private void parseThreadsInfo()
        {            
            //スレ一覧の読み込み処理
            TabThreads.Clear();
            FavThreads.Clear();

            _tabsGetter = new TabsGetter();
            _favsGetter = new FavsGetter(); 

            FileInfo fi = new FileInfo(JaneStyleExePath);
            _appDir = fi.Directory; 
            
            DirectoryInfo logBasePath = loadLogBaseFolder();
            // The exact file name is used as the pattern, so this finds the board list only
            // directly inside the returned folder.
            FileInfo brdFile = logBasePath.GetFiles("jane2ch.brd").FirstOrDefault();
            if(brdFile == null)
            {
                return;
            }
            _boardListReader = new BoardListReader(brdFile);

            // A missing Logs folder stops loading here, after the board reader exists but before
            // any tab or favorite data is read.
            DirectoryInfo logFolder = logBasePath.GetDirectories("Logs").FirstOrDefault();
            if(logFolder == null)
            {
                return;
            }
            // Tabs and favorites are read from the executable's directory, not from the log base
            // folder.
            _tabsGetter.Load(fi.Directory);
            
            if (_tabsGetter.IsLoaded)
            {
                foreach (Thread th in _tabsGetter.GetTabThreads())
                {
                    TabThreads.Add(th);
                    if(th.BoardId != null)
                    {
                        th.Board = _boardListReader.GetBoardById(th.BoardId);
                    }
                    IdxManager.applyIdxInfo(th);
                    _localData.ApplyTabThreadInfo(th);
                }                
            }
            _favsGetter.LoadList(fi.Directory);
            // The board reader is attached after LoadList but before GetFavThreads,
            // createRequestXML and Merge are used.
            _favsGetter.BoardListReader = _boardListReader;
            if (_favsGetter.IsLoaded)
            {
                foreach (Thread th in _favsGetter.GetFavThreads())
                {
                    FavThreads.Add(th);
                    if (th.BoardId != null)
                    {
                        th.Board = _boardListReader.GetBoardById(th.BoardId);
                    }
                    IdxManager.applyIdxInfo(th);
                    _localData.ApplyFavThreadInfo(th);
                }                
            }
        }

        /// <summary>
        /// Stores the folder that LogBasePathFinder reports, but only if it exists, and raises
        /// change notification for LogBaseFolder. Both the value returned and the folder given to
        /// IdxManager are _appDir, which may be null when no executable path has been applied.
        /// </summary>
        private DirectoryInfo loadLogBaseFolder()
        {           
            DirectoryInfo logBasePath = _appDir;

            if(_appDir != null)
            {

                string path = LogBasePathFinder.findPath(_appDir);
                if(path != null)
                {
                    DirectoryInfo di = new DirectoryInfo(path);
                    if(di.Exists)
                    {
                        _logBaseFolder = di;           
                    }
                }   
            }
            IdxManager.setLogBaseFolder(logBasePath);
            OnPropertyChanged("LogBaseFolder");
            return logBasePath;
        }

        /// <summary>
        /// Shows the found log folder. Failing that, it shows the executable's folder with a suffix
        /// marking it as the default. With neither, it returns an empty string.
        /// </summary>
        public string LogBaseFolder
        {
            get
            {                
                if (_logBaseFolder != null)
                {
                    return _logBaseFolder.FullName;
                }
                else if (_appDir != null)
                {
                    return _appDir.FullName + " (デフォルト)";
                }
                else return "";
            }
        }

        /// <summary>
        /// Runs on the UI thread and creates the dialog before starting the worker. The dialog is
        /// centred on the main window: with parent Left 100 and Width 800 and a dialog Width of
        /// 400, Left becomes 100 + 400 - 200 = 300.
        /// </summary>
        private void syncMain()
        {
            // The URL setup in ThreadUpdater runs once per sync, before any merge task starts.
            ThreadUpdater.initUrls();
            Status = "";
            Dispatcher d = Application.Current.Dispatcher;
            SyncProgressDialog dialog = new SyncProgressDialog();
            Window parent = Application.Current.MainWindow;
            dialog.Owner = parent;
            dialog.Left = parent.Left + parent.Width / 2 - dialog.Width / 2;
            dialog.Top = parent.Top + parent.Height / 2 - dialog.Height / 2;
            dialog.progressBar.Value = 0;
            dialog.logRun.Text = "送信データを準備しています";
            dialog.Show();
            // Disabled until the worker's finally block re-enables it, so the dialog cannot be
            // closed in the middle of a sync.
            dialog.closeButton.IsEnabled = false;

            // The network call and the merges run on this thread, and every touch of the dialog is
            // marshalled through d. IsSync stays true for the whole run, which keeps CanSync
            // false.
            System.Threading.Thread th = new System.Threading.Thread(() => {
                
                bool success = false;
                string errorMessage = "";
                IsSync = true;
                String remain = null;
                try
                {
                    remain = sync(d, dialog);
                    // A null remain or the value "-1" produces no remaining-count message.
                    if (remain != null && remain != "-1") {
                        errorMessage = "残り同期回数: " + remain + "回";
                    }
                    success = true;
                }
                catch (Exception e)
                {                    
                    // The message and stack trace of the exception and of its first inner
                    // exception are joined into one string and shown in the dialog log.
                    errorMessage = e.Message + e.StackTrace + (e.InnerException != null ? (e.InnerException.Message + e.InnerException.StackTrace) : "");
                }
                finally
                {
                    d.Invoke(new Action(() =>
                    {
                        dialog.closeButton.IsEnabled = true;
                        dialog.mainRun.Text = success ? "同期が正常に完了しました。" : "同期に失敗しました。";
                        dialog.logRun.Text = errorMessage;
                    }));

                    // Only a successful auto-mode run with a configured executable path
                    // relaunches. It waits half a second before finishAndLaunchJane shuts the
                    // application down.
                    if (success && this._auto && !String.IsNullOrEmpty(JaneStyleExePath))
                    {
                        System.Threading.Thread.Sleep(success ? 500 : 2000);
                        d.Invoke(new Action(() => { finishAndLaunchJane(); }));
                    }
                    d.Invoke(new Action(() =>
                    {
                        
                    }));                    
                }
                
                IsSync = false;
                
            });
            th.Start();
        }

        

        /// <summary>
        /// Runs on the background thread. It builds the request XML from the enabled lists, posts
        /// it gzip-compressed with basic authentication, parses the reply, rebuilds the lists
        /// through parseResponseDoc, saves everything, and returns the server's remain attribute
        /// (or null). Network, HTTP and XML failures propagate to syncMain.
        /// </summary>
        private string sync(Dispatcher dispatcher, SyncProgressDialog dialog)
        {            
            Encoding enc = Encoding.UTF8;
            StringBuilder doc = new StringBuilder();
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            // Build zero is dropped: file version 1.2.0.x gives "1.2" and 1.2.3.x gives "1.2.3".
            string versionStr = version.FileMajorPart + "." + version.FileMinorPart;
            if(version.FileBuildPart > 0)
            {
                versionStr += "." + version.FileBuildPart;
            }
            
            dispatcher.Invoke(new Action(() =>
            {
                dialog.progressBar.Value = 15;
                dialog.logRun.Text = "データ送信準備中";
            }));

            // Crypt is configured here, before any request XML is built and before
            // parseResponseDoc decodes response URLs and titles with it.
            if (UseCrypt)
            {
                Crypt.setKey(CryptLevelIndex+1, CryptPass);
            }
            else
            {
                Crypt.removeKey();
            }

            // "0" is sent until the server has returned a client_id, which is saved further down.
            String clientId = String.IsNullOrEmpty(_saveData.ClientId) ? "0" : _saveData.ClientId;
            String postsAttr = SyncPosts ? " sync_rl=\"post\" " : "";
            String cryptLevel = this.UseCrypt ? " crypt_level=\"" + (CryptLevelIndex+1) +"\"" : "";
           
            doc.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
            // sync_number comes from save data and is replaced by the value the server returns.
            // Attribute values are concatenated without escaping.
            doc.AppendLine("<sync2ch_request sync_number=\"" + _saveData.SyncNumber + "\" "+postsAttr + cryptLevel+" client_name=\"Jane Style Sync\" client_version=\"" + versionStr + "\" client_id=\"" + clientId + "\" os=\"" + Helpers.Version.GetVersion() + "\">");
            // Keyed by the thread URI string. Tabs are added here and favorites by
            // createRequestXML. parseResponseDoc then finds local threads by their decrypted URL,
            // so it updates the same Thread objects instead of creating copies. For a duplicate
            // URI, the later entry wins.
            Dictionary<string, Thread> allThreads = new Dictionary<string, Thread>();
            if (IsTabSyncEnabled)
            {
                doc.AppendLine("<thread_group abbr=\"true\" category=\"open\" struct=\"default\">");
                foreach (Thread th in TabThreads)
                {
                    allThreads[th.Uri.ToString()] = th;
                    doc.AppendLine(th.toXML(SyncPosts));
                }
                doc.AppendLine("</thread_group>");
            }

            if (IsFavSyncEnabled)
            {
                string strct = "default";
                // The struct value is a constant that escaping leaves unchanged.
                doc.AppendLine("<thread_group struct=\"" + (SecurityElement.Escape(strct)) + "\" abbr=\"true\" category=\"favorite\">");
                _favsGetter.createRequestXML(doc, allThreads, SyncPosts);
                doc.AppendLine("</thread_group>");
            }
            doc.AppendLine("</sync2ch_request>");
            dispatcher.Invoke(new Action(() =>
            {
                dialog.progressBar.Value = 20;
            }));

            
            
            // The endpoint path is fixed; only the host and scheme vary.
            String host = _host == null ? "sync2ch.com" : _host;
            String url = (UseSSL ? "https" : "http") + "://" + host + "/api/sync3";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";            
            req.ContentType = "text/xml";
            String docStr = doc.ToString();
            byte[] bytes = enc.GetBytes(docStr);
            // Writes the request to "sent_<millisecond>xml.txt" in the folder from
            // App.CreateFolder. The millisecond part ranges from 0 to 999, and an existing file of
            // that name is opened for writing. Write errors are ignored so the sync continues.
            if(_debug)
            {
                DateTime t = DateTime.Now;
                String fname = App.CreateFolder()  + "\\sent_" + DateTime.Now.Millisecond + "xml.txt";
                try
                {
                    var f = new FileInfo(fname);
                    using (Stream st = f != null && f.Exists ? f.OpenWrite() : f.Create())
                    {
                        StreamWriter sw = new StreamWriter(st);
                        sw.Write(t.ToString() + "\n" + docStr);
                        sw.Flush();
                    }   
                }
                catch (Exception ) {}
            }
            
            req.Headers["Encoding"] = "gzip";
            req.Headers["Accept-Encoding"] = "gzip";
            // Credentials are taken from _saveData, which applyIdCommand keeps equal to Id and
            // Password. They are encoded with the system default code page before Base64.
            req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(_saveData.Id + ":" + _saveData.Password));

            // Wrapping the request stream in GZipStream compresses the body. Closing the gzip
            // stream writes its trailer and closes the request stream, and that must happen before
            // GetResponse.
            Stream stream = req.GetRequestStream();
            
            stream = new GZipStream(stream, CompressionMode.Compress);
            dispatcher.Invoke(new Action(() =>
            {
                dialog.progressBar.Value = 40;
                dialog.logRun.Text = "Sync2chサーバーと通信しています";
            }));

            stream.Write(bytes, 0, bytes.Length);

            stream.Close();
           

            // HttpWebRequest already throws a WebException for error status codes, so this check
            // only catches other non-OK successes.
            HttpWebResponse res = (HttpWebResponse)req.GetResponse();
            if(res.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception("サーバーエラー:" + res.StatusCode);
            }

            Stream resStream = res.GetResponseStream();
            // Only a gzip content encoding is decompressed; any other value, including empty, is
            // parsed as plain XML.
            string contentEncoding = res.ContentEncoding.ToUpperInvariant();
            
            switch(contentEncoding)
            {
                case "GZIP":
                    resStream = new GZipStream(resStream, CompressionMode.Decompress);
                    break;
                default:                    
                    break;
            }
            
            // The whole reply is parsed into memory before the stream is closed.
            XDocument resDoc = XDocument.Load(resStream);
            resStream.Close();
            
            dispatcher.Invoke(new Action(() =>
            {
                dialog.progressBar.Value = 66;
                dialog.logRun.Text = "";
            }));

            // remain and account_type are optional root attributes; a missing account type is
            // shown as an empty string.
            XAttribute remainAttr = resDoc.Root.Attribute("remain");
            String remain = null;
            if (remainAttr != null)
            {
                remain = remainAttr.Value;
            }
            XAttribute accTypeAttr = resDoc.Root.Attribute("account_type");
            String accType = "";
            if (accTypeAttr != null)
            {
                accType = accTypeAttr.Value;
            }
            dispatcher.Invoke(new Action(() =>
            {
                dialog.logRun.Text = "アカウント種類: " + accType;
                if (remain != null && remain != "-1")
                {
                    dialog.mainRun.Text = "同期中・・・ ( 残り同期回数: " + remain + "回 )";
                }             
            }));

            // Replaces collection contents according to the reply and blocks until all dat merges
            // started inside it have finished.
            parseResponseDoc(dispatcher, dialog, resDoc, allThreads);

            dispatcher.Invoke(new Action(() =>
            {
                dialog.progressBar.Value = 84;
            }));

            // With AddFavToTab on, each favorite that has the becomeUnreadByUpdate flag and whose
            // Uri matches no tab is appended to the tabs on the UI thread and logged at the top of
            // the dialog text.
            if (AddFavToTab && FavThreads != null)
            {
                foreach (Thread th in FavThreads)
                {
                    if(th != null && th.becomeUnreadByUpdate && TabThreads != null && TabThreads.Where(th2=>(th2.Uri == th.Uri)).Count() == 0)
                    {
                        dispatcher.Invoke(new Action(() =>
                        {                            
                            TabThreads.Add(th);
                            dialog.logRun.Text = "[タブに追加] " + th.Title +"\n" + dialog.logRun.Text;
                        }));
                    }
                }
            }
            //スレ情報の保存処理
            _localData.SaveThreads(IsTabSyncEnabled, IsFavSyncEnabled, TabThreads, FavThreads);
            // Tabs are saved after the additions above, so added favorites are written into the
            // tab data.
            _tabsGetter.Save(TabThreads);
            _favsGetter.Save(FavThreads);

            // A returned client_id is stored in memory, but the settings file is written only when
            // sync_number is also present.
            XAttribute clientIdAttr = resDoc.Root.Attribute("client_id");
            if (clientIdAttr != null)
            {
                _saveData.ClientId = clientIdAttr.Value;
            }
            XAttribute syncNumAttr = resDoc.Root.Attribute("sync_number");
            if (syncNumAttr != null)
            {
                _saveData.SyncNumber = syncNumAttr.Value;
                SaveData.SaveSaveData(_saveData);
            }
            

            dispatcher.Invoke(new Action(() =>
            {
                dialog.progressBar.Value = 100;
            }));

            return remain;
        }

        /// <summary>
        /// Walks the reply root in document order. An entities element defines th (thread) and bd
        /// (board) entries by id, and thread_group elements refer to those ids. A group therefore
        /// resolves only ids from entities elements that come before it. Unknown elements are
        /// ignored, and a document without a root does nothing.
        /// </summary>
        private void parseResponseDoc(Dispatcher dispatcher, SyncProgressDialog dialog, XDocument doc, Dictionary<string, Thread> allThreads)
        {            
            XElement rootElem = doc.Root;
            if (rootElem != null)
            {
                Dictionary<string, Thread> thIdToThread = new Dictionary<string, Thread>();//   id -> Thread
                Dictionary<string, Tuple<String,String>> bdIdToUrlAndTitle = new Dictionary<string, Tuple<string,string>>();
                foreach (XElement node in rootElem.Elements())
                {
                    if (node.Name == "entities")
                    {     
                        object lockObject = new object();
                        
                        int insertThreadCount = 0;
                        int paralellLimit = 5;
                        var tasks = new List<Task>();
                        var index = 1;
                        // The url and title attributes are decrypted with the key Crypt holds, and
                        // the title is decoded together with its URL. Entries whose URL decodes to
                        // null are skipped.
                        foreach (XElement element in node.Elements().ToArray())
                        {
                            var urlStr = Crypt.decUrl(Helpers.Utils.attr(element, "url"));                                    
                            
                            var title = Crypt.decTitle(Helpers.Utils.attr(element, "title"), urlStr);
                            var id = Helpers.Utils.attr(element, "id");
                            var state = Helpers.Utils.attr(element, "s");      
                            if (urlStr == null) continue;
                            Thread insertThread = null;
                            
                            if (element.Name.LocalName == "th")
                            {
                                // An existing local thread is reused, so merged data and the
                                // thread's flags land on the object already shown in the lists.
                                if (allThreads.ContainsKey(urlStr))
                                {
                                    insertThread = allThreads[urlStr];
                                }
                                else
                                {
                                    // An unknown URL creates a thread with an empty title if none
                                    // was sent, registers it under that URL, then applies idx
                                    // information and, when the board id resolves, its board.
                                    Thread newTh = new Thread(urlStr, title == null ? "" : title);
                                    allThreads[urlStr] = newTh;
                                    insertThread = newTh;
                                    
                                    //add board info
                                    IdxManager.applyIdxInfo(newTh);
                                    String boardId = newTh.BoardId;
                                    if(boardId != null)
                                    {
                                        Board b = _boardListReader.GetBoardById(boardId);
                                        if(b != null)
                                        {
                                            newTh.Board = b;
                                        }
                                    }
                                    
                                }
                                // Throttles merges to paralellLimit (5). When five tasks are
                                // pending, the loop waits for any one to finish before starting
                                // another, so the sixth th element waits until one of the first
                                // five completes.
                                Task[] pendingTasks;
                                lock (lockObject)
                                {
                                    insertThreadCount = tasks.Count;
                                    pendingTasks = tasks.ToArray();
                                    if (insertThreadCount >= paralellLimit)
                                    {
                                        Task.WaitAny(pendingTasks);
                                    }
                                }
                                
                                // Each merge updates its thread from the element. It downloads dat
                                // data when FetchDat is saved as on, passes UseKuma and the
                                // application folder, and logs each reported message with a
                                // running counter at the top of the dialog. Exceptions are
                                // swallowed, so one failing thread neither stops the others nor
                                // fails the sync.
                                Task mergeTask = new Task(()=>
                                {
                                    try
                                    {
                                        insertThread.Merge(element, _saveData.FetchDat, UseKuma, _appDir, (str) =>
                                            {
                                                dispatcher.Invoke(new Action(() =>
                                                {
                                                    dialog.logRun.Text = "[dat取得 " + (index++) + "] " + str + "\n" + dialog.logRun.Text;
                                                }));
                                            });
                                    }
                                    catch
                                    {
                                        
                                    }
                                });
                                // Removing the finished task under the lock shrinks the pending
                                // count that the throttle above reads.
                                mergeTask.ContinueWith((s) =>
                                    {
                                        lock (lockObject)
                                        {
                                            tasks.Remove(mergeTask);
                                        }
                                    });
                                lock (lockObject)
                                {
                                    tasks.Add(mergeTask);
                                }
                                mergeTask.Start();
                                // The id is mapped immediately, while the merge may still be
                                // running, so thread_group handling can reference the thread
                                // object.
                                thIdToThread[id] = insertThread;

                                
                            }
                            else if (element.Name.LocalName == "bd")
                            {
                                // Board entries are kept as URL and title pairs by id for
                                // _favsGetter.Merge; a repeated id overwrites the earlier pair.
                                bdIdToUrlAndTitle[id] = new Tuple<String, String>(urlStr,title);
                            }
                        }
                        // Waits for every merge started by this entities element before the next
                        // element is processed. In the handler, cancellations are written to the
                        // console and ignored, and Handle rethrows any other inner exception.
                        Task[] remainingTasks;
                        lock (lockObject)
                        {
                            remainingTasks = tasks.ToArray();
                        }
                        try 
                        {
                            Task.WaitAll(remainingTasks);                            
                        }
                        catch(AggregateException ex)
                        {
                            ex.Handle((e) =>
                            {
                                if (e is OperationCanceledException)
                                {
                                    Console.WriteLine(e.Message);
                                    return true;
                                }
                                else return false;
                            });
                        }
                        
                    }
                    else if (node.Name.LocalName == "thread_group")
                    {
                        // Only the categories open and favorite are handled; a group without a
                        // category is skipped.
                        XAttribute catAttr = node.Attribute("category");                        
                        if (catAttr != null)
                        {
                            switch(catAttr.Value)
                            {
                                case "open":
                                    {
                                        string stateStr = Helpers.Utils.attr(node, "s");
                                        // State "n" leaves the tabs as they are and keeps the
                                        // restart URL. Any other state clears the tabs and refills
                                        // them in the server's order, with folders flattened and
                                        // unknown ids skipped. The restart URL is kept only if one
                                        // of the new tabs has that URI.
                                        if (stateStr == "n")
                                        {
                                            _shouldSetUrlArg = true;
                                        }
                                        else
                                        {
                                            dispatcher.Invoke(new Action(() =>
                                            {
                                                TabThreads.Clear();
                                            }));
                                            _shouldSetUrlArg = false;
                                            List<String> thIdList = new List<String>();
                                            collectAllThIdList(node, thIdList);
                                            foreach (String str in thIdList)
                                            {
                                                if (str != null && thIdToThread.ContainsKey(str))
                                                {
                                                    var th = thIdToThread[str];
                                                    if (th.Uri.ToString() == _restartUrl)
                                                    {
                                                        _shouldSetUrlArg = true;
                                                    }
                                                    dispatcher.Invoke(new Action(()=>
                                                    {
                                                        TabThreads.Add(th);
                                                    }));
                                                }
                                            }
                                            
                                        }
                                    }
                                    break;
                                case "favorite":
                                    {
                                        // State "n" leaves favorites untouched. Otherwise the list
                                        // is cleared and refilled from whatever _favsGetter.Merge
                                        // builds out of the group and both id maps.
                                        string stateStr = Helpers.Utils.attr(node, "s");
                                        if (stateStr == "n")
                                        {
                                        }
                                        else
                                        {
                                            dispatcher.Invoke(new Action(() =>
                                            {
                                                FavThreads.Clear();
                                            }));

                                            _favsGetter.Merge(node, thIdToThread, bdIdToUrlAndTitle);

                                            foreach (var favTh in _favsGetter.GetFavThreads())
                                            {
                                                dispatcher.Invoke(new Action(() =>
                                                    {
                                                        FavThreads.Add(favTh);
                                                    }));
                                            }
                                        }
                                        
                                    }                              
                                    break;
                                default:
                                    break;

                            }                            
                        }
                    }
                }                                
            }            
        }

        /// <summary>
        /// Depth-first and in document order: dir elements are recursed into, th ids are appended,
        /// and other elements and th entries without an id are skipped. For example,
        /// &lt;dir&gt;&lt;th id="a"/&gt;&lt;/dir&gt;&lt;th id="b"/&gt; gives [a, b].
        /// </summary>
        private void collectAllThIdList(XElement parentElement, List<String> idList)
        {
            foreach (XElement node in parentElement.Elements())
            {
                if(node.Name.LocalName == "dir")
                {
                    collectAllThIdList(node, idList);
                }
                else if (node.Name.LocalName == "th")
                {
                    String id = Helpers.Utils.attr(node, "id");
                    if(id != null)
                    {
                        idList.Add(id);
                    }
                    
                }
            }
        }


        /// <summary>
        /// Each read returns a new command. Current flags are saved to local data before it is
        /// reinitialised and the lists are reloaded, so the reload picks them up.
        /// </summary>
        public ICommand LoadThreadsCommand
        {
            get
            {
                return (new RelayCommand((o) =>
                {
                    _localData.SaveThreads(IsTabSyncEnabled, IsFavSyncEnabled, TabThreads, FavThreads);
                    _localData.Init();
                    parseThreadsInfo();
                },
                (o) =>
                {
                    return HasValidEXE;
                }));
            }
        }

        /// <summary>
        /// Opens Explorer at the folder containing this assembly and, in debug mode, also at the
        /// folder where request dumps are written.
        /// </summary>
        public ICommand OpenAppDirCommand
        {
            get
            {
                return (new RelayCommand((o) =>
                {
                    if (_debug)
                    {
                        System.Diagnostics.Process.Start("EXPLORER.EXE", App.CreateFolder());
                    }
                    String exeLoc = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    if(File.Exists(exeLoc))
                    {                        
                        FileInfo fi = new FileInfo(exeLoc);
                        System.Diagnostics.Process.Start("EXPLORER.EXE", fi.Directory.FullName);
                    }
                    
                },
                (o) =>
                {
                    return true;
                }));
            }
        }

        /// <summary>
        /// Shuts down without saving thread data or starting the executable.
        /// </summary>
        public ICommand FinishCommand
        {
            get
            {
                return (new RelayCommand((o) =>
                {
                    System.Windows.Application.Current.Shutdown();
                },
                (o) =>
                {
                    return true;
                }));
            }
        }

        /// <summary>
        /// Saves local thread flags first, because finishAndLaunchJane shuts the application down
        /// right after starting the executable.
        /// </summary>
        public ICommand FinalizeCommand
        {
            get
            {
                return (new RelayCommand((o)=>
                {

                    _localData.SaveThreads(IsTabSyncEnabled, IsFavSyncEnabled, TabThreads, FavThreads);
                    finishAndLaunchJane();                    
                },
                (o) =>
                {
                    return HasValidEXE;
                }));
            }
        }

        /// <summary>
        /// Starts the configured executable, passing _restartUrl as its arguments only when
        /// _shouldSetUrlArg is set, and then shuts this application down. A failing Process.Start
        /// throws before the shutdown is reached.
        /// </summary>
        private void finishAndLaunchJane()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(JaneStyleExePath);
            if (_shouldSetUrlArg)
            {
                startInfo.Arguments = _restartUrl;
            }
            System.Diagnostics.Process.Start(startInfo);
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// The parameter must be a sequence of threads. It is copied with ToList before removing,
        /// so removal does not modify a sequence that is being enumerated if the parameter is
        /// backed by TabThreads.
        /// </summary>
        public ICommand DeleteTabThreadsCommand
        {
            get
            {
                return (new RelayCommand((o) =>
                {
                    IEnumerable<Thread> toDeleteThreads = (IEnumerable<Thread>)o;
                    foreach (Thread th in toDeleteThreads.ToList())
                    {
                        TabThreads.Remove(th);
                    }
                }));
            }
        }

        /// <summary>
        /// CanSync is checked again on execute because the command can be invoked without going
        /// through its can-execute check.
        /// </summary>
        public ICommand SyncCommand
        {
            get
            {
                return (new RelayCommand((o) =>
                {
                    if (CanSync)
                    {
                        syncMain();
                    }
                },

                (o) =>
                {
                    return CanSync;
                }));
            }
        }

        /// <summary>
        /// Expects a positional string array of at least 13 entries: 0 id, 1 password, 2 executable
        /// path, 3 fetch dat, 5 sync posts, 6 use crypt, 7 crypt password, 8 UseKuma, 9 FetchMachi,
        /// 10 FetchShitaraba, 11 crypt level index, 12 add favorites to tabs. Flags are on only for
        /// the exact text "true". Each value goes to both the property and save data, and the
        /// settings are written once at the end. Setting the executable path recomputes the log
        /// folder but does not reload the thread lists.
        /// </summary>
        public ICommand applyIdCommand
        {
            get
            {
                return (new RelayCommand((o) =>
                {
                    if (o is string[])
                    {
                        _saveData.Id = this.Id = ((string[])o)[0];
                        _saveData.Password = this.Password = ((string[])o)[1];
                        _saveData.JaneStyleExePath = this.JaneStyleExePath = ((string[])o)[2];
                        _saveData.FetchDat = this.FetchDat = ((string[])o)[3] == "true" ? true : false;
                        _saveData.SyncPosts = this.SyncPosts = ((string[])o)[5] == "true" ? true : false;
                        _saveData.UseCrypt = this.UseCrypt = ((string[])o)[6] == "true" ? true : false;
                        _saveData.CryptPass = this.CryptPass = ((string[])o)[7];
                        _saveData.AddFavToTab = this.AddFavToTab = ((string[])o)[12] == "true" ? true : false;
                        int levelInt = 1;
                        // The crypt level index is parsed from entry 11 and stored zero-based,
                        // like the combo index it feeds.
                        int.TryParse(((string[])o)[11], out levelInt);
                        _saveData.CryptLevelIndex = this.CryptLevelIndex = levelInt;
                        this.UseKuma = ((string[])o)[8] == "true" ? true : false;
                        _saveData.KumaDisabled = !UseKuma;
                        
                        _saveData.FetchMachi = this.FetchMachi = ((string[])o)[9] == "true" ? true : false;
                        _saveData.FetchShitaraba = this.FetchShitaraba = ((string[])o)[10] == "true" ? true : false;
                        SaveData.SaveSaveData(_saveData);
                    }
                }));
            }
        }

        /// <summary>
        /// The parameter must be a boxed bool; every tab thread's sync flag is set to it.
        /// </summary>
        public ICommand CheckAllTabThreadsCommand
        {
            get
            {
                return (new RelayCommand((o) =>
                {
                    foreach (Thread th in TabThreads)
                    {
                        th.IsSyncEnabled = (bool)o;
                    }
                }));
            }
        }

        /// <summary>
        /// Same as the command above, but it sets the log-sync flag of every tab thread.
        /// </summary>
        public ICommand CheckAllTabThreadsLogCommand
        {
            get
            {
                return (new RelayCommand((o) =>
                {
                    foreach (Thread th in TabThreads)
                    {
                        th.IsLogSyncEnabled = (bool)o;
                    }
                }));
            }
        }

        /// <summary>
        /// Sets the sync flag of every favorite thread to the boxed bool parameter.
        /// </summary>
        public ICommand CheckAllFavThreadsCommand
        {
            get
            {
                return (new RelayCommand((o) =>
                {
                    foreach (Thread th in FavThreads)
                    {
                        th.IsSyncEnabled = (bool)o;
                    }
                }));
            }
        }
        /// <summary>
        /// Sets the log-sync flag of every favorite thread to the boxed bool parameter.
        /// </summary>
        public ICommand CheckAllFavThreadsLogCommand
        {
            get
            {
                return (new RelayCommand((o) =>
                {
                    foreach (Thread th in FavThreads)
                    {
                        th.IsLogSyncEnabled = (bool)o;
                    }
                }));
            }
        }
    }
}
