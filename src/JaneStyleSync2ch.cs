/*
 * Defines a board record with name, id, category and host, and an XML attribute reader that falls
 * back to a default.
 */
using System;
using System.Xml.Linq;
using JaneStyleSync2ch.Helpers;

namespace JaneStyleSync2ch
{
	public class Board
	{
		public Board(string name)
		{
			this.Name = name;
		}

		public Board(string BoardId, string Server)
		{
			this.Name = "";
			this.Id = BoardId;
			this.Host = Server;
		}

		public string Name { get; set; }
		public string Id { get; set; }
		public Category Category { get; set; }
		public string Host { get; set; }
	}
}

namespace JaneStyleSync2ch.Helpers
{
	public static class Utils
	{
		/// <summary>
		/// Returns the attribute's value, or def when the element or the attribute is absent; for
		/// example, attr(null, "id", "x") gives "x".
		/// </summary>
		public static string attr(XElement el, string name, string def = null)
		{
			if (el == null) return def;
			var attr = el.Attribute(name);
			if (attr != null) return attr.Value;
			return def;
		}
	}
}
