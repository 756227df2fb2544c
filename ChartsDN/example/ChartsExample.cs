// Renders the charts that a chartInfo XML describes from a dataset XML with ChartsDN.
// Usage: mono ChartsExample.exe chartInfo.xml dataset.xml
using System;
using System.IO;
using ChartsDN;

namespace ChartsExample
{
	public class ChartsExample
	{
		static int Main(string[] args)
		{
			CreateChartsClass charts = new CreateChartsClass();
			string output = null;
			charts.RoundTripPingTest("ping", 1, ref output);
			Console.WriteLine("RoundTripPingTest: {0}", output);
			bool created = charts.CreateCharts(File.ReadAllText(args[0]), File.ReadAllText(args[1]));
			Console.WriteLine("CreateCharts: {0}", created);
			return created ? 0 : 1;
		}
	}
}
