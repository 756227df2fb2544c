/*
 * Tests drive CreateChartsClass end to end. A chartInfo template that names two output files at
 * different sizes is filled with a fresh temporary directory. The tests then check the size of
 * each written PNG, that malformed XML gives false and writes no file, and the ping round trip.
 */
using System;
using System.Drawing;
using System.IO;
using ChartsDN;
using Xunit;

namespace Tests
{
	public class ChartsTests
	{
		/// <summary>
		/// The {0} placeholder takes the output directory through String.Format; the template holds
		/// no other braces, which String.Format would also read as placeholders.
		/// </summary>
		private const string ChartInfo = @"<chartInfo><chartType>1</chartType><dateTimeCol>0</dateTimeCol>
			<outputDirectory>{0}</outputDirectory><yAxisUnit>3</yAxisUnit><reportTitle>Memory</reportTitle>
			<files><file><width>300</width><height>200</height><filename>small.png</filename></file>
			<file><width>800</width><height>500</height><filename>large.png</filename></file></files>
			<columnInfos><columnInfo><display>true</display><displayHint>1</displayHint></columnInfo>
			<columnInfo><display>true</display><displayHint>3</displayHint></columnInfo></columnInfos></chartInfo>";
		private const string DataSet = @"<dataset><title>Server</title><rows>
			<r><f ft=""3"" v=""1700000000""/><f ft=""3"" v=""1048576""/></r>
			<r><f ft=""3"" v=""1700003600""/><f ft=""3"" v=""3145728""/></r></rows></dataset>";

		private readonly CreateChartsClass charts = new CreateChartsClass();
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own empty directory,
		/// and the Assert.Empty check depends on that.
		/// </summary>
		private readonly string outputDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public ChartsTests()
		{
			Directory.CreateDirectory(outputDirectory);
		}

		[Fact]
		public void CreateChartsWritesEveryFileAtItsOwnSize()
		{
			Assert.True(charts.CreateCharts(String.Format(ChartInfo, outputDirectory), DataSet));
			using (Bitmap small = new Bitmap(Path.Combine(outputDirectory, "small.png")))
			using (Bitmap large = new Bitmap(Path.Combine(outputDirectory, "large.png")))
			{
				Assert.Equal(new Size(300, 200), small.Size);
				Assert.Equal(new Size(800, 500), large.Size);
			}
		}

		[Fact]
		public void CreateChartsWithMalformedXmlWritesNothing()
		{
			Assert.False(charts.CreateCharts("<chartInfo>", DataSet));
			// One call breaks the chartInfo and the other breaks the dataset, so both inputs must
			// fail to parse without leaving a file behind.
			Assert.False(charts.CreateCharts(String.Format(ChartInfo, outputDirectory), "<dataset><rows>"));
			Assert.Empty(Directory.GetFiles(outputDirectory));
		}

		[Fact]
		public void RoundTripPingTestJoinsItsInputs()
		{
			string output = null;
			Assert.True(charts.RoundTripPingTest("input", 7, ref output));
			// The output is the input string and the number joined by a single space.
			Assert.Equal("input 7", output);
		}
	}
}
