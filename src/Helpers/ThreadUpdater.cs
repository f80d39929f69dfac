/*
 * Downloads a thread's dat, or a copy from its kuma URL as a fallback, and writes it to the local
 * file given by IdxManager.getDatFile. loadFromInternet is the entry point: it skips URLs already
 * handled since the last initUrls call and then calls _update. _update may call itself again with
 * canRetry false, either through the kuma URL or without the range request. Ordinary boards get
 * the raw bytes appended or written and their lines counted, while IsMachi and IsLivedoor threads
 * have the whole file rebuilt line by line through Put. On success the thread's LocalCount and
 * LastModified are updated.
 */
using JaneStyleSync2ch.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace JaneStyleSync2ch.Helpers
{
	/// <summary>
	/// スレッド更新関連の処理を行うクラス
	/// </summary>
	class ThreadUpdater
	{
        /// <summary>
        /// Static, so every ThreadUpdater shares it, and it keeps its contents until initUrls
        /// clears it.
        /// </summary>
        private static HashSet<Uri> loadedUrls = new HashSet<Uri>();

		/// <summary>
		/// 非同期処理を行う前に、既に取得済みのURLセットをクリアする
		/// </summary>
		public static void initUrls()
		{
			loadedUrls.Clear();
		}

		/// <summary>
		/// DATファイルorくまログを取得してthread.LocalCount, thread.LastModifiedを更新する
		/// </summary>
		/// <param name="thread">取得先のスレッド（DAT取得の場合localCount, lastModifiedが更新される）</param>
		public void loadFromInternet(Thread thread, bool useKuma, bool isKumaMode = false)
		{
			// 重複防止
			if (loadedUrls.Contains(thread.Uri))
			{
				// 既に取得済みである場合は何もせずに帰る
				return;
			}

			// 取得開始をマーク
			loadedUrls.Add(thread.Uri);

			// The URL was marked before fetching, so even a failed fetch is not repeated in this
			// run. Whether every local post had been read is captured before the update changes
			// LocalCount.
			bool wasReadCompleted = (thread.LocalCount == thread.LastReadPosition);

			Console.WriteLine("before localCount = {0}, read = {1}", thread.LocalCount, thread.LastReadPosition);

			_update(thread, useKuma, isKumaMode, true);

			Console.WriteLine("after localCount = {0}, read = {1}", thread.LocalCount, thread.LastReadPosition);

			// True only when the thread was fully read and the update changed LocalCount. For
			// example, LocalCount 100 and LastReadPosition 100 before, then LocalCount 120 after,
			// gives true; with LastReadPosition 90 before, it stays false.
			thread.becomeUnreadByUpdate = wasReadCompleted && (thread.LocalCount != thread.LastReadPosition);
		}

		/// <summary>
		/// スレッドを更新する
		/// </summary>
		/// <param name="thread"></param>
		/// <param name="canUseKuma"></param>
		/// <param name="isKumaMode"></param>
		/// <param name="canRetry"></param>
		private void _update(Thread thread, bool canUseKuma, bool isKumaMode, bool canRetry)
		{
			// The dat file and encoding are the same in both modes, so a kuma fetch writes into
			// the same local file.
			string url = (isKumaMode) ? thread.getKumaUrl() : thread.getDatUrl();
			var nf = IdxManager.getDatFile(thread);
			var encoding = thread.getEncoding();

			var req = (HttpWebRequest)WebRequest.Create(url);
			// The service point is per host, so this limit also applies to other requests to the
			// same host.
			req.ServicePoint.ConnectionLimit = 30;

			{
				// 設定
				req.AutomaticDecompression = DecompressionMethods.GZip;
				req.Method = "GET";

				if (thread.IsBBSPink || isKumaMode)
				{
					// 標準動作だと、DAT落ちしたスレッドをリクエストするとスレストに飛ばされるが、
					// 最初からスレストを向いているなら取得に行かない
					// くまログでdat落ちしている場合、リダイレクトすると取得できない
					req.AllowAutoRedirect = false;
				}
				req.UserAgent = "Monazilla/1.00 (Jane Style Sync/1.00)";
				DateTime lastModified;
				if (thread.LastModified != null)
				{
					bool isSuccess = DateTime.TryParse(thread.LastModified, out lastModified);
					// Conditional and ranged requests are sent only when the stored Last-Modified
					// parses as a date and the local dat exists; otherwise the whole dat is
					// requested.
					if (isSuccess && nf != null && nf.Exists)
					{
						// Modifiedを指定
						req.IfModifiedSince = lastModified;

						// rangeを指定，ただし機種依存板（まちBBSを除く）等は差分取得できない
						// DATが圧縮されると Range の値とファイルの末尾へのインデックスがずれ、規制メッセージが上書きされてしまう
						// そのため機種依存板（まちBBSを除く）は圧縮なしでHTTP取得する
						if (!thread.IsMachi && !thread.IsLivedoor)
						{
							// The range starts at the file's last byte, not after it. For a
							// 5000-byte file it asks for byte 4999 onward, so the first byte
							// returned should be the newline that ends the stored file; the 206
							// branch below checks that byte.
							req.AddRange((int)nf.Length - 1);
							req.AutomaticDecompression = DecompressionMethods.None;
						}
					}
				}

				// レスポンス取得
				// 304 and 416 come back as a WebException that still holds the response.
				HttpWebResponse res;
				try
				{
					res = (HttpWebResponse)req.GetResponse();
				}
				catch (WebException e) when (e.Response != null)
				{
					// A WebException without a response, such as a failed connection, is not
					// caught and reaches the caller.
					res = (HttpWebResponse)e.Response;
				}
				var stream = res.GetResponseStream();

				if (thread.Is2ch)
				{
					// A redirect whose Location mentions 404.html, or a 203 status, is taken as
					// the thread being gone. If the kuma log is allowed, this was not already a
					// kuma fetch and canRetry is set, one retry goes to the kuma URL.
					if ((res.StatusCode == HttpStatusCode.Found && res.GetResponseHeader("Location").Contains("404.html"))
						|| res.StatusCode == HttpStatusCode.NonAuthoritativeInformation
						)
					{
						res.Close();

						if (!canUseKuma || isKumaMode)
						{
							// くまログ無効時または、くまログで404だったスレッドはDAT落ち確定
							return;
						}

						if (canRetry)
						{
							Console.WriteLine("203 " + thread.Title);
							_update(thread, canUseKuma, true, false);
						}

						return;
					}

					Console.WriteLine("B");

					// レンジを前回の値より大きくしてもファイルサイズが小さくても何のエラーも出ない場合がある
					// レンジ指定に問題がある場合はlastModifiedだけnullにクリアし、別のスレッドとして再取得を試みる
					if (!isKumaMode && res.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
					{
						res.Close();
						thread.LastModified = null;
						if (canRetry)
						{
							_update(thread, canUseKuma, false, false);
						}
						return;
					}
				}

				// レスポンスコードが200番台でなければ落伍
				if (res.StatusCode != HttpStatusCode.OK && res.StatusCode != HttpStatusCode.PartialContent)
				{
					Console.WriteLine("not ok " + thread.Title + ":" + res.StatusCode);
					stream.Close();
					return;
				}

				// Nothing is saved for a board whose fetching is turned off, so no empty file is
				// made and Last-Modified is not moved ahead.
				if ((thread.IsMachi && !MainWindowVm.Current.FetchMachi) || (thread.IsLivedoor && !MainWindowVm.Current.FetchShitaraba))
				{
					stream.Close();
					return;
				}

				// ファイルがなければ作る
				if (!nf.Exists)
				{
					// An empty file is created so the dat exists for the open calls below.
					nf.Create().Close();
				}

				// The body is buffered in memory because it is read several times: by the range
				// check, the format check, the kuma error check and the final copy or save.
				var mem = new MemoryStream();
				stream.CopyTo(mem);
				stream.Close();

				{
					// datファイルのlastModifiedを更新
					var newLastModified = res.GetResponseHeader("last-modified");

					// machiBBSは別処理
					if (thread.IsMachi)
					{
						Console.WriteLine("url  = " + url);
						// Only a full 200 response is saved here; the save method merges it with
						// the lines already stored and rewrites the file.
						if (res.StatusCode == HttpStatusCode.OK)
						{
							saveMachiDat(thread, nf, mem);
							mem.Close();
						}
					}
					else if (thread.IsLivedoor)
					{
						if (res.StatusCode == HttpStatusCode.OK)
						{
							saveShitarabaDat(thread, nf, mem);
							mem.Close();
						}
					}
					else
					{
						bool skipFirstLine = false;

						if (res.StatusCode == HttpStatusCode.PartialContent)
						{
							mem.Seek(0, SeekOrigin.Begin);

							var rs = new StreamReader(mem, encoding);
							var line = rs.ReadLine();
							// ReadLine returns an empty string when the body starts with a line
							// break, which means the range overlapped the stored newline as
							// intended.
							if (line == "")
							{
								// レンジの最初の1バイトだけ改行ならスキップ
								skipFirstLine = true;
							}
							else
							{
								res.Close();
								mem.Close();

								// おかしなことがある
								// ちゃんと指定範囲のファイルが返って来ない
								thread.LastModified = null;
								// With LastModified cleared, this refetch sends neither
								// If-Modified-Since nor Range, so the whole dat is requested.
								_update(thread, canUseKuma, isKumaMode, false);
								return;
							}
						}

						// The format check starts at the same offset as the later copy, so the
						// line it examines is the first new line.
						mem.Seek((skipFirstLine) ? 1 : 0, SeekOrigin.Begin);
						bool skipLines = true;
						var rrs = new StreamReader(mem, encoding);
						while (!rrs.EndOfStream)
						{
							var line = rrs.ReadLine();

							// URLとタイトルのみの行がごく希に混じるようなので対策
							if (skipLines)
							{
								// Only the first line is checked: if it has no "<>" separator the
								// body is not in dat format, and the thread is retried through the
								// kuma log when it may be used.
								if (!line.Contains("<>"))
								{
									// dat形式と判定できない行があった場合はlastModifiedだけnullにクリアし、別のスレッドとして再取得を試みる
									Console.WriteLine("NON <>" + line);
									if (canRetry)
									{
										// The body is rejected either way, but the thread is
										// marked and LastModified cleared only on a first attempt.
										// A kuma retry follows only when the kuma log is allowed.
										thread.State = ThreadState.problem;
										thread.LastModified = null;
										if (canUseKuma)
										{
											_update(thread, canUseKuma, true, false);
										}
									}
									return;
								}
								else
								{
									skipLines = false;
								}
							}
						}

						Stream output = null;
						// Thread.CanAppend decides from the status code whether the new bytes
						// extend the existing dat or replace it.
						if (thread.CanAppend(res.StatusCode))
						{
							// 追記
							output = nf.Open(FileMode.Append, FileAccess.Write);
						}
						else
						{
							// 上書き
							output = nf.Open(FileMode.Create, FileAccess.Write);
						}

						if (output == null)
						{
							Console.WriteLine("output is null");
							return;
						}

						if (isKumaMode)
						{
							mem.Seek(0, SeekOrigin.Begin);
							var reader = new StreamReader(mem, encoding);
							var headerLine = reader.ReadLine();
							Console.WriteLine("awef:" + headerLine);
							/* くまログでスレ取得に失敗した場合
							 */
							if (!string.IsNullOrEmpty(headerLine) && headerLine.StartsWith("ERROR")
								&& !headerLine.Contains("<>"))
							{
								Console.WriteLine("WW");
								mem.Close();
								stream.Close();
								output.Close();
								return;
							}
						}


						// Skipping the first byte again keeps the overlapping newline from being
						// written twice where the new data joins the file.
						mem.Seek((skipFirstLine) ? 1 : 0, SeekOrigin.Begin);
						mem.CopyTo(output);

						// close
						mem.Close();
						output.Close();

						// このスレの実際のレス数を数える
						int count = 0;
						// LocalCount is recounted from the whole file, one post per line, instead
						// of adding the new lines to the old count.
						var reader2 = new StreamReader(nf.OpenRead(), encoding);
						try
						{
							while (!reader2.EndOfStream)
							{
								reader2.ReadLine();
								count += 1;
							}
						}
						finally
						{
							reader2.Dispose();
						}

						thread.LocalCount = count;
					}

					thread.LastModified = newLastModified;
				}
			}
		}

		/// <summary>
		/// リストの指定インデックスに値をセットする（代入先に余裕がある場合に初期化する）
		/// </summary>
		/// <param name="list"></param>
		/// <param name="index"></param>
		/// <param name="str"></param>
		/// <param name="defaultString"></param>
		private static void Put(List<string> list, int index, string str, string defaultString)
		{
			// Pads with defaultString until index exists and then overwrites that entry. With 3
			// entries and index 5, entries 3 and 4 get the default and entry 5 gets str. A
			// negative index, which record number 0 would give, is ignored.
			if (index < 0)
			{
				return;
			}
			for (int i=list.Count; i<=index; i++)
			{
				list.Add(defaultString);
			}
			list[index] = str;
		}

		/// <summary>
		/// まちBBSのローカルDAT保存処理。
		/// </summary>
		/// <param name="thread"></param>
		/// <param name="datFile"></param>
		/// <param name="mem"></param>
		private void saveMachiDat(Thread thread, FileInfo datFile, MemoryStream mem)
		{
			// The existing dat is loaded so stored posts are kept and only the record numbers
			// found in the response are replaced.
			var datList = new List<string>();
			if (datFile.Exists)
			{
				// 既存のdatを読み込む
				using (var fs = datFile.OpenRead())
				{
					using (var reader = new StreamReader(fs, Encoding.GetEncoding(932)))
					{
						while (!reader.EndOfStream)
						{
							datList.Add(reader.ReadLine());
						}
					}
				}
			}

			// machiBBS対応準備
			// レス番号は既存のレス数と受信データのバイト数の和を超えない
			long maxRecordNum = datList.Count + mem.Length;
			mem.Seek(0, SeekOrigin.Begin);
			var r = new StreamReader(mem, thread.getEncoding());
			int resCount = 0;
			while (!r.EndOfStream)
			{
				var line = r.ReadLine();
				if (line != null && line.StartsWith("<dt"))
				{
					// Splitting on these four markers leaves the record number in arr[1], the name
					// part in arr[2], the date in arr[3] and the body in arr[4]. Lines giving
					// fewer than five pieces are ignored.
					var arr = line.Split(new[] { "<dt>", "名前：", "投稿日：", "<br><dd>" }, StringSplitOptions.None);

					if (arr.Length >= 5)
					{
						// maybe dat line.
						var recordNum = 0;
						// Numbers above the bound are skipped; with 50 stored lines and 8000
						// received bytes, numbers up to 8050 are accepted. resCount ends as the
						// number of the last accepted post, not the largest.
						if (int.TryParse(arr[1].Trim(), out recordNum) && recordNum <= maxRecordNum)
						{
							resCount = recordNum;
							// ok
							var nameString = arr[2];

							// <b> の直後でスペースが入ると名前が取れないバグ対策
							var name = nameString.Trim();
							// The name is taken after the first "<b>" and its closing tags are
							// removed. The mail runs from after "mailto:" to the next double
							// quote, and stays empty when there is no such link.
							var namePos = name.IndexOf("<b>");
							if (namePos != -1)
							{
								name = name.Substring(namePos + 3);
							}

							// メール欄のないバージョン対策
							name = name.Replace("</B></a>", "").Replace("</b></font>", "").Replace("</b></a>", "").Replace("</B></font>", "");

							name = name.Trim();

							var mail = "";
							var mailLabelPos = nameString.IndexOf("mailto:");
							if (mailLabelPos != -1)
							{
								var len = "mailto:".Length;
								var mailEndPos = nameString.IndexOf('"', mailLabelPos + len);
								if (mailEndPos != -1)
								{
									mail = nameString.Substring(mailLabelPos + len, mailEndPos - (mailLabelPos + len));
								}
							}

							var timeStamp = arr[3].Trim();
							var timeStampStr = timeStamp.Replace("<font size=1>", "").Replace("</font>", "");
							var contentString = arr[4].TrimEnd();

							// One trailing "<br><br>" of 8 characters is removed, and a leading
							// space is added if the body lacks one.
							if (contentString.EndsWith("<br><br>"))
							{
								// remove tag in tail.
								contentString = contentString.Substring(0, contentString.Length - 8);
							}
							if (!contentString.StartsWith(" "))
							{
								// insert head space
								contentString = " " + contentString;
							}

							// normalized line format
							var newLine = name
								+ "<>" + mail
								+ "<>" + timeStampStr
								+ "<>" + contentString
								+ "<>";
							// Post n is stored at index n - 1, so post 1 is the first line; gaps
							// below it are filled with the placeholder line.
							Put(datList, recordNum - 1, newLine, "あぼーん<>あぼーん<>あぼーん<>あぼーん");
						}
					}
				}
			}
			r.Close();

			// ok. save to dat
			var adds = datFile.Open(FileMode.Create, FileAccess.Write);
			if (adds == null)
			{
				return;
			}
			// The file is rewritten in full with code page 932, the encoding used to read the
			// stored lines, whatever thread.getEncoding returned for the response.
			using (var writer = new StreamWriter(adds, Encoding.GetEncoding(932)))
			{
				foreach (var line in datList)
				{
					writer.WriteLine(line);
				}
			}

			adds.Close();

			// LocalCount is left alone when no post was accepted.
			if (resCount > 0)
			{
				thread.LocalCount = resCount;
			}
		}

		/// <summary>
		/// したらばDAT保存
		/// </summary>
		/// <param name="thread"></param>
		/// <param name="datFile"></param>
		/// <param name="mem"></param>
		private void saveShitarabaDat(Thread thread, FileInfo datFile, MemoryStream mem)
		{
			// Uses the same read, merge and rewrite steps as saveMachiDat, but each response line
			// is already split into fields by "<>".
			var datList = new List<string>();
			if (datFile.Exists)
			{
				// 既存のdatを読み込む
				using (var fs = datFile.OpenRead())
				{
					using (var reader = new StreamReader(fs, Encoding.GetEncoding(932)))
					{
						while (!reader.EndOfStream)
						{
							datList.Add(reader.ReadLine());
						}
					}
				}
			}

			// レス番号は既存のレス数と受信データのバイト数の和を超えない
			long maxRecordNum = datList.Count + mem.Length;
			mem.Seek(0, SeekOrigin.Begin);
			var r = new StreamReader(mem, thread.getEncoding());

			int resCount = 0;
			while (!r.EndOfStream)
			{
				var line = r.ReadLine();
				var arr = line.Split(new[] { "<>" }, StringSplitOptions.None);

				var recordNum = 0;
				// The first field must parse as a record number within the same bound as in
				// saveMachiDat.
				if (arr.Length > 0 && int.TryParse(arr[0], out recordNum) && recordNum <= maxRecordNum)
				{
					resCount = recordNum;
				}
				else
				{
					// TryParse may have succeeded with a number above the bound, so recordNum is
					// reset to 0 to mark the line as skipped.
					recordNum = 0;
				}

				if (recordNum != 0)
				{
					string newLine = null;
					// A seven-field line is rewritten from fields 1 to 5, with a non-empty field 6
					// added to field 3 as " ID:" plus its value.
					if (arr.Length == 7)
					{
						var nameStr = arr[3];
						if (!string.IsNullOrEmpty(arr[6]))
						{
							nameStr = nameStr + " ID:" + arr[6];
						}

						// normalized line format
						newLine = arr[1]
							+ "<>" + arr[2]
							+ "<>" + nameStr
							+ "<>" + arr[4]
							+ "<>" + arr[5];
					}
					else
					{
						// Split always returns at least one element, so any other field count
						// keeps only the first field, the record number itself.
						newLine = (arr.Length > 0) ? arr[0] : line;
					}

					Put(datList, recordNum - 1, newLine, "＜削除＞<>＜削除＞<>＜削除＞<>＜削除＞");
				}
			}
			r.Close();

			// ok. save to dat
			var adds = datFile.Open(FileMode.Create, FileAccess.Write);
			if (adds == null)
			{
				return;
			}
			using (var writer = new StreamWriter(adds, Encoding.GetEncoding(932)))
			{
				foreach (var line in datList)
				{
					writer.WriteLine(line);
				}
			}
			adds.Close();

			if (resCount > 0)
			{
				thread.LocalCount = resCount;
			}
		}
	}
}
