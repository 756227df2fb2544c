/*
 * Unit tests fix how Arguments turns command-line tokens into keyed values and how TimeLog renders
 * the events it has logged.
 */
using System.Text.RegularExpressions;
using CommandLine.Utility;
using QuadaNia;
using Xunit;

namespace Tests
{
	public class ArgumentsTests
	{
		[Fact]
		public void ParsesTokenFormsQuotesAndRepeats()
		{
			// The tokens cover the -, --= and /: forms, a bare value with no key, a flag with no
			// value, quotes, a repeated key and values holding colons or backslashes; the asserts
			// show that the first value of a repeated key is kept, that lookup ignores case and
			// that only the first colon splits.
			Arguments args = new Arguments(new string[] {
				"-a", "1", "--b=2", "/c:3", "stray", "/T:c:\\x", "/d", "/e", "'quoted'", "/f:\"q2\"",
				"/a:again", "/g", "c:\\dir", "/h", "\\\\srv\\share" });
			Assert.Equal("1", args["a"]);
			Assert.Equal("2", args["B"]);
			Assert.Equal("3", args["c"]);
			Assert.Equal("c:\\x", args["T"]);
			Assert.Equal("true", args["d"]);
			Assert.Equal("quoted", args["e"]);
			Assert.Equal("q2", args["f"]);
			Assert.Equal("c:\\dir", args["g"]);
			Assert.Equal("\\\\srv\\share", args["h"]);
			Assert.Null(args["stray"]);
			// Nine keys, a to h plus T; neither stray nor the repeated a adds one.
			Assert.Equal(9, args.NumArgs);
		}

		[Fact]
		public void TimeLogListsEventsInOrder()
		{
			TimeLog log = new TimeLog();
			Assert.Equal("", log.LogListToString());
			log.LogThisAction(eventID.eSTARTED);
			log.LogThisAction(eventID.eLOGGED_ON);
			// Each event renders as a number, a comma, the event's number and a bar, in logging
			// order, and an empty log renders as an empty string.
			Assert.Matches(new Regex(@"^\d+,11\|\d+,7\|$"), log.LogListToString());
		}
	}
}
