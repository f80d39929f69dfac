/*
 * Keeps per-thread state and two sync flags in a JSON file under the per-user data folder. The
 * constructor loads the file into two lookups keyed by URI, one for tabs and one for favourites.
 * ApplyTabThreadInfo and ApplyFavThreadInfo copy saved state into matching Thread objects, and
 * SaveThreads replaces the whole file with the given lists and flags. Read and write failures are
 * swallowed, so a missing or unreadable file leaves the defaults in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Windows;

namespace JaneStyleSync2ch.Helpers
{
	class LocalData
	{
		private const string FILENAME = "sync2ch.data";

		public bool IsTabSyncEnabled { get; set; }
		public bool IsFavSyncEnabled { get; set; }

		private Dictionary<string, Thread> _tabThreads = new Dictionary<string, Thread>();
		private Dictionary<string, Thread> _favThreads = new Dictionary<string, Thread>();

		public LocalData()
		{
			// Both flags default to true and keep that value when no saved data can be read.
			IsTabSyncEnabled = true;
			IsFavSyncEnabled = true;

			Init();
		}

		public void Init()
		{
			ThreadInfoData data = OpenThreadInfoData();
			if(data == null)
			{
				return;
			}

			IsTabSyncEnabled = data.IsTabSyncEnabled;
			IsFavSyncEnabled = data.IsFavSyncEnabled;

			foreach(Thread t in data.TabThreadInfoList)
			{
				// Entries are keyed by URI string, so a URI that appears twice keeps the last
				// entry read.
				if(t != null)
					_tabThreads[t.Uri.ToString()] = t;
			}

			foreach(Thread t in data.FavThreadInfoList)
			{
				if(t != null)
					_favThreads[t.Uri.ToString()] = t;
			}
		}

		public void ApplyTabThreadInfo(Thread thread)
		{
			string uri = thread.Uri.ToString();
			if(_tabThreads.ContainsKey(uri))
			{
				thread.ImportFrom(_tabThreads[uri]);
			}
		}

		public void ApplyFavThreadInfo(Thread thread)
		{
			string uri = thread.Uri.ToString();
			if(_favThreads.ContainsKey(uri))
			{
				thread.ImportFrom(_favThreads[uri]);
			}
		}

		/// <summary>
		/// The saved flags come from these parameters, which shadow the properties, not from this
		/// instance's own values.
		/// </summary>
		public void SaveThreads(bool IsTabSyncEnabled, bool IsFavSyncEnabled,IEnumerable<Thread> tabThreads, IEnumerable<Thread> favThreads)
		{
			ThreadInfoData data = new ThreadInfoData();
			data.IsTabSyncEnabled = IsTabSyncEnabled;
			data.IsFavSyncEnabled = IsFavSyncEnabled;
			foreach(Thread t in tabThreads)
			{
				data.TabThreadInfoList.Add(t);
			}

			foreach(Thread t in favThreads)
			{
				data.FavThreadInfoList.Add(t);
			}

			SaveThreadInfoData(data);
		}

		private static void SaveThreadInfoData(ThreadInfoData data)
		{
			var serializer = new DataContractJsonSerializer(typeof(ThreadInfoData));

			try
			{
				var directoryPath = App.CreateFolder();
				var filepath = directoryPath + "\\" + FILENAME;
				var fi = new FileInfo(filepath);

				// An existing file is truncated before writing, so shorter JSON leaves no tail of
				// the old content behind.
				using (Stream stream = fi != null && fi.Exists ? fi.Open(FileMode.Truncate, FileAccess.Write) : fi.Create())
				{
					serializer.WriteObject(stream, data);
				}
			}
			catch(Exception)
			{
							
			}
		}

		public static ThreadInfoData OpenThreadInfoData()
		{
			var serializer = new DataContractJsonSerializer(typeof(ThreadInfoData));

			try
			{
				var directoryPath = App.CreateFolder();
				var filepath = directoryPath + "\\" + FILENAME;
				var fi = new FileInfo(filepath);

				// A missing file is created empty; an empty stream cannot be read as JSON, so the
				// catch leads to null and Init keeps its defaults.
				using (Stream stream = fi != null && fi.Exists ? fi.OpenRead() : fi.Create())
				{
					var data = (ThreadInfoData)serializer.ReadObject(stream);
					return data;
				}
			}
			catch(Exception)
			{
			}

			return null;
		}

	
	}

	/// <summary>
	/// These short contract names are the JSON keys; renaming them stops existing files from being
	/// read back into these members.
	/// </summary>
	[System.Runtime.Serialization.DataContract(Name="ti")]
	class ThreadInfoData
	{
		[System.Runtime.Serialization.DataMember]
		public bool IsTabSyncEnabled { get; set; }

		[System.Runtime.Serialization.DataMember]
		public bool IsFavSyncEnabled { get; set; }

		[System.Runtime.Serialization.DataMember(Name="tl")]
		public List<Thread> TabThreadInfoList { get; set; }

		[System.Runtime.Serialization.DataMember(Name="fl")]
		public List<Thread> FavThreadInfoList { get; set; }

		public ThreadInfoData()
		{
			TabThreadInfoList = new List<Thread>();
			FavThreadInfoList = new List<Thread>();
		}

	}
}
