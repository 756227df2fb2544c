/*
 * Measures whole milliseconds since the last Start call, which restarts a Stopwatch from zero.
 */
using System.Diagnostics;

namespace QuadaNia
{
	public class HighResolutionTimer
	{
		private Stopwatch stopwatch = new Stopwatch();

		public void Start()
		{
			stopwatch.Restart();
		}

		public long MSSinceStart()
		{
			return stopwatch.ElapsedMilliseconds;
		}
	}
}
