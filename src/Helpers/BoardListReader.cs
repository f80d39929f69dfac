/*
 * Parses a tab-separated board list file, read as Shift_JIS, entirely inside the constructor.
 * Two-field lines open a category and three-field lines add a board to the latest category.
 * Afterwards Categories yields the categories in file order and GetBoardById looks boards up by
 * id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JaneStyleSync2ch.Helpers
{
    class BoardListReader
    {
		/// <summary>
		/// Only categories that hold at least one board are added here, so a category line that
		/// closes an empty category drops it.
		/// </summary>
		private List<Category> _categories;
		private Dictionary<string, Board> _idToBoardMap;

		public BoardListReader(FileInfo fileInfo)
		{
			_categories = new List<Category>();
			_idToBoardMap = new Dictionary<string, Board>();

			using (var reader = new StreamReader(fileInfo.FullName, Encoding.GetEncoding("Shift_JIS")))
			{
				#region ファイルからの読み込み
				Category category = null;

				while (!reader.EndOfStream)
				{
					var line = reader.ReadLine();
					// Empty fields are dropped before counting, so "host\t\tid\tname" still counts
					// as three fields. Lines with any other count are ignored.
					var arr = line.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);

					if (arr.Length == 2)
					{
						// category line.
						if (category != null && category.Boards.Count > 0)
						{
							_categories.Add(category);
						}
						var key = arr[0];
						if (key != null)
						{
							category = new Category(key);
						}
					}
					else if (arr.Length == 3)
					{
						// board line.
						var board = new Board(arr[2]);
						board.Host = arr[0];
						board.Id = arr[1];
						// A later line with the same id replaces the map entry, while the earlier
						// board stays in its category. Boards that come before any category line
						// can be found here but belong to no category.
						_idToBoardMap[board.Id] = board;

						if (category != null)
						{
							// ok. binding board to category.
							board.Category = category;
							category.Boards.Add(board);
						}
					}
				}

				// last category.

				if (category != null && category.Boards.Count > 0)
				{
					// The loop only adds a category when the next one starts, so the final
					// category is added here.
					_categories.Add(category);
				}
				#endregion
			}
		}

		/// <summary>
		/// An unknown id or null returns null.
		/// </summary>
		public Board GetBoardById(string id)
		{
			if (id == null)
			{
				return null;
			}

			if (_idToBoardMap.ContainsKey(id))
			{
				return _idToBoardMap[id];
			}
			else
			{
				return null;
			}
		}

        public IEnumerable<Category> Categories
		{
			get
			{
				return _categories;
			}
		}
    }
}
