namespace JaneStyleSync2ch.Helpers
{
	/// <summary>
	/// State numbers kept in line 7 of a thread's .idx file.
	/// </summary>
	static class ThreadState
	{
		// Thread.Merge does not download a thread in this state again.
		public const int problem = 3;
	}
}
