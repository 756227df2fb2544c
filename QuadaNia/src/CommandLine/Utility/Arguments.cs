using System;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

namespace CommandLine.Utility
{
	/// <summary>
	/// Arguments class
	/// </summary>
	public class Arguments
	{
		// Variables
		private StringDictionary Parameters;
		public int NumArgs;

		// Constructor
		public Arguments( string[] Args )
		{
			NumArgs = 0;
			// StringDictionary matches keys case-insensitively, and its indexer returns null for a
			// missing key.
			Parameters = new StringDictionary();
			// Splits off a leading -, -- or / and at = or :. The limit of 3 parts keeps later
			// colons in the value: "/T:c:\x" gives "", "T", "c:\x".
			Regex Spliter = new Regex(@"^-{1,2}|^/|=|:",RegexOptions.IgnoreCase|RegexOptions.Compiled);
			// Strips at most one leading and one trailing quote of either kind: "abc" becomes abc.
			Regex Remover = new Regex( @"^['""]?(.*?)['""]?$",
				RegexOptions.IgnoreCase | RegexOptions.Compiled );

			string Parameter = null;
			string[] Parts;

			foreach(string Txt in Args)
			{
				if( Txt == null || Txt.Length == 0 ) continue;
				// A token whose second character is ':' or '\', such as c:\dir or \\share, is kept
				// whole as a value, not split.
				if( Txt.Length > 1 && ( Txt[1] == ':' || Txt[1] == '\\' ) ) Parts = new string[] { Txt }; // drive letters eg -i c:\mydir\myfile.txt
				// Look for new parameters (-,/ or --) and a  possible enclosed value (=,:) 
				else Parts = Spliter.Split(Txt,3);
				switch(Parts.Length)
				{
					// Found a value (for the last parameter  found (space separator))
					case 1:
						if(Parameter != null)
						{
							// First value wins: a repeated key keeps its earlier value.
							if(!Parameters.ContainsKey(Parameter))
							{
								Parts[0] =
									Remover.Replace(Parts[0], "$1");

								Parameters.Add(Parameter, Parts[0]);
							}
							Parameter=null;
						}
						// else Error: no parameter waiting for a value (skipped)
						break;

					// Found just a parameter 
					case 2:
						// The last parameter is still waiting. 
						// With no value, set it to true.
						if(Parameter != null)
						{
							// A key followed directly by another key gets the value "true".
							if(!Parameters.ContainsKey(Parameter)) 
								Parameters.Add(Parameter, "true");
						}
						Parameter = Parts[1];
						break;

					// Parameter with enclosed value 
					case 3:
						// The last parameter is still waiting. 
						// With no value, set it to true.
						if(Parameter != null)
						{
							if(!Parameters.ContainsKey(Parameter)) 
								Parameters.Add(Parameter, "true");
						}

						Parameter = Parts[1];

						// Remove possible enclosing characters (",')
						if(!Parameters.ContainsKey(Parameter))
						{
							Parts[2] = Remover.Replace(Parts[2], "$1");
							Parameters.Add(Parameter, Parts[2]);
						}

						Parameter=null;
						break;
				}
			}
			// In case a parameter is still waiting
			if(Parameter != null)
			{
				if(!Parameters.ContainsKey(Parameter)) 
					Parameters.Add(Parameter, "true");
			}
			// Counts distinct keys, not tokens.
			NumArgs = Parameters.Count;
		}

		// Retrieve a parameter value if it exists 
		// (overriding C# indexer property)
		public string this [string Param]
		{
			get
			{
				return (Parameters[Param]);
			}
		}
	}
}
