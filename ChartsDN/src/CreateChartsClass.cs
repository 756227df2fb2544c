using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using dotnetCHARTING.WinForms;

namespace ChartsDN 
{
	public class CreateChartsClass
	{
		public enum eGraphType
		{
			gtLINE,
			gtBAR,
			gtPIE,
			gtHORIZONTALBAR,
			gtSIMPLE_LINE,
			gtUPTIME
		};

		enum eSQLDataType
		{
			sdtUNKNOWN,
			sdtTEXT,
			sdtDOUBLE,
			sdtINT64,
			sdtBLOB,
			sdtNULL
		}

		/// <summary>
		/// Order must match unitStrings, which is indexed by these values.
		/// </summary>
		enum eUnits
		{
			uUNKNOWN,
			uBYTES,
			uK,
			uMB,
			uGB,
			uSmartU,	 // smart units--gets changed to one above
			uPercentage, // doesn't have units 
			uMS,		// doesn't have units,
			uUNSPECIFIED // may or may not have units ...
		}

		enum eColumnDisplayType 
		{
			cdtUNKNOWN = -1,
			cdtDEFAULT = 0,
			cdtDATETIME = 1,
			cdtPERCENT = 2,
			cdtBYTES = 3,
			cdtFILETIME = 4,
			cdtID = 5
		}

		public CreateChartsClass()
		{
		}

		public bool RoundTripPingTest(string input, int iInput, ref string output)
		{
			output = String.Format("{0} {1}", input, iInput);
			return true;
		}

		/// <summary>
		/// Indexed by eUnits, so adding a unit means adding a string at the same position.
		/// </summary>
		private String[] unitStrings = {"???", "Bytes", "K", "MB", "GB", "", "%", "ms", ""};

		/// <summary>
		/// Renders the chart that chartInfoXml describes from the rows of dataSetXml into every file
		/// it lists, each replacing its placeholder; false when either XML can't be read or the chart
		/// can't be made.
		/// </summary>
		public bool CreateCharts(string chartInfoXml, string dataSetXml)
		{
			ChartInfo ci;
			PADataSet dataSet;
			try
			{
				ci = (ChartInfo)new XmlSerializer(typeof(ChartInfo)).Deserialize(new StringReader(chartInfoXml));
				dataSet = (PADataSet)new XmlSerializer(typeof(PADataSet)).Deserialize(new StringReader(dataSetXml));
			}
			catch (Exception)
			{
				return false;
			}

			CreatePlaceHolderCharts(ci);

			try
			{
				Chart chart1 = NewChart(ci);
				chart1.Title = ci.reportTitle;
				switch ((eGraphType)ci.chartType)
				{
					case eGraphType.gtPIE:
						chart1.Type = ChartType.Pies;
						break;
					case eGraphType.gtHORIZONTALBAR:
						chart1.Type = ChartType.ComboHorizontal;
						break;
					default:
						chart1.Type = ChartType.Combo;
						break;
				}

				double average = 0;
				chart1.SeriesCollection.Add(GetSeriesFromDataSet(dataSet.dataSetTitle, dataSet.Rows, ci, ref average));
				chart1.YAxis.Label.Text = unitStrings[ci.yAxisUnit];
				if (ci.yAxisUnit == (int)eUnits.uPercentage || ci.chartType == (int)eGraphType.gtUPTIME)
				{
					SetPercentChartAxis(ref chart1);
				}
				if (ci.chartType == (int)eGraphType.gtUPTIME)
				{
					chart1.Title += String.Format(" (average {0:0.##}%)", average);
				}
				if (ci.extraLegend != null)
				{
					chart1.LegendBox.Title = ci.extraLegend.title;
					chart1.LegendBox.Entries.AddRange(ci.extraLegend.Items);
				}

				foreach (ChartFileInfo fileInfo in ci.Files)
				{
					chart1.FileManager.FileName = fileInfo.fileName;
					chart1.Width = fileInfo.width;
					chart1.Height = fileInfo.height;
					using (Bitmap bitmap = chart1.GetChartBitmap())
						chart1.FileManager.SaveImage(bitmap, true);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// A chart that saves its images into ci.outputDirectory.
		/// </summary>
		private Chart NewChart(ChartInfo ci)
		{
			Chart chart1 = new Chart();
			chart1.Application = "YOUR_DOTNETCHARTING_APPLICATION_KEY";

			chart1.FileManager.FileQuality = 100;
			chart1.FileManager.ImageFormat = ImageFormat.Png;
			// A zero cleanup period keeps the library from deleting images in the output folder.
			chart1.FileManager.CleanupPeriod = TimeSpan.Zero;			
			chart1.TempDirectory = ci.outputDirectory;
			return chart1;
		}

		/// <summary>
		/// Writes a busy pie into every requested file so viewers see a placeholder until the real
		/// chart replaces it; any failure is swallowed.
		/// </summary>
		private void CreatePlaceHolderCharts(ChartInfo ci)
		{
			try
			{

			Chart chart1 = NewChart(ci);

			chart1.TitleBox.Position = TitleBoxPosition.FullBottom;
			chart1.Type = ChartType.Pies;

			// Getting information on the current assembly, process, and id
			// used in troubleshooting
			string processName = "{monitoring service}";
			// Stays 0 if the process query throws, so the title can still be built.
			long pid = 0;
			try
			{
			processName = Process.GetCurrentProcess().ProcessName;
			pid = Process.GetCurrentProcess().Id;
			}
			catch (Exception)
			{
			}

			chart1.Title = String.Format("Generating chart...\r\nPlease refresh in a few moments.\r\n\r\n(Info: {0}.exe, pid={1})",
				processName, pid);

			SeriesCollection placeHolderSeries = new SeriesCollection();
			// A fixed seed gives the same two slices every time, for example identical
			// placeholders across runs.
			Random rand = new Random(1);
			Series series = new Series();
			series.Name = "Busy...";
			for (int i = 0; i < 2; i++)
			{
				Element e = new Element();
				e.YValue = rand.Next(50);
				series.Elements.Add(e);
			}
			placeHolderSeries.Add(series);

			// make pies look nicer 
			chart1.Margin = "40";
			chart1.TitleBox.Padding = 20;
			chart1.LegendBox.Visible = false;
			chart1.ChartAreaSpacing = 20;
			chart1.ChartArea.Padding = 40;


			chart1.SeriesCollection.Add(placeHolderSeries);

			foreach (ChartFileInfo fileInfo in ci.Files)
			{
				chart1.FileManager.FileName = fileInfo.fileName;
				chart1.Width = fileInfo.width;
				// Placeholders are capped at 600x400 regardless of the requested size.
				if (chart1.Width > 600) 
				{
					chart1.Width = 600;
				}
				chart1.Height = fileInfo.height;
				if (chart1.Height > 400)
				{
					chart1.Height = 400;
				}
				using (Bitmap bitmap = chart1.GetChartBitmap())
					chart1.FileManager.SaveImage(bitmap, true);
			}
		}
		catch (Exception)
		{
		}
		}

		// scale stuff, this is ugly:
		const double cUptimeDown = 5;

		/// <summary>
		/// Fixes a 0 to 100 percent scale; the -1 and 101 bounds keep points at 0 and 100 from
		/// sitting on the axis edge.
		/// </summary>
		private void SetPercentChartAxis(ref  Chart chart1)
		{
			chart1.YAxis.ScaleRange.ValueHigh = 101;
			chart1.YAxis.ScaleRange.ValueLow = 0;
			chart1.YAxis.Maximum = 101;	// very ugly but it gives us nice scales
			chart1.YAxis.Minimum = -1;	// very ugly but it gives us nice scales
			chart1.YAxis.Interval = 20;
			chart1.YAxis.ZeroTick = null;
		}


		// handles special units
		//   bytes : max scale gets bumped up one unit
		// caller gets data that it can use to adjust the chart's scale
		// also handles special series (uptime)
		Series GetSeriesFromDataSet(string seriesName, 
			PARow[] rows, ChartInfo ci, ref double average)
		{		
			Series series = new Series();
			series.Name = seriesName; 
			series.EmptyElement.Mode = EmptyElementMode.PlotZero;

			average = 0;
			double itemCount = 0;
			double totalValues = 0;

			switch ((eGraphType)ci.chartType)
			{
				case eGraphType.gtBAR:
					series.Type = SeriesType.Bar;
					break;
				case eGraphType.gtSIMPLE_LINE:
					series.Type = SeriesType.Line;
					break;
				case eGraphType.gtUPTIME:
					series.Type = SeriesType.Bar;
					break;
				case eGraphType.gtPIE:
					series.Type = SeriesType.Pie;
					break;
				case eGraphType.gtHORIZONTALBAR:
					series.Type = SeriesType.Bar;
					break;
				case eGraphType.gtLINE:
				default:
					series.Type  = SeriesType.Line;
					break;
			}

			// try to get rid of chart legend, which
			// we normally don't need:
			series.LegendEntry.Value = "";

			// loop through data to find the value column:
			int valueIndex = 0;
			// With no rows the value column stays 0 and the returned series is empty.
			int numRows = rows.GetLength(0);
			if (numRows > 0)
			{
				PARow paRow = rows[0];
				int numColumnInfos = ci.ColumnInfos.GetLength(0);
				int columnInfoIndex = 0;
				// Stops at the first numeric, displayed, non-datetime column; a match at index 0
				// cannot end the loop early, and a later match overwrites it.
				for (int i = 0; i < paRow.Fields.GetLength(0); i++, columnInfoIndex++)
				{
					PAField paField = paRow.Fields[i];
					switch ((eSQLDataType)paField.dataType)
					{
						case eSQLDataType.sdtINT64:
						case eSQLDataType.sdtDOUBLE:
							if (columnInfoIndex < numColumnInfos)
							{
								// look at column info for this field
								if (ci.ColumnInfos[columnInfoIndex].bDisplay)
								{
									switch ((eColumnDisplayType)ci.ColumnInfos[columnInfoIndex].displayHint)
									{
										case eColumnDisplayType.cdtDATETIME:
											break; // not a value column
										default:
											valueIndex = i;
											break;
									}
								} //else ignore
							}
							break; 
					}
					if (0 != valueIndex) break;
				}
			}

			foreach (PARow row in rows)
			{
				// Text or other non-numeric fields in the value column plot as 0.
				PAField paField = row.Fields[valueIndex];
				Element elem = new Element();
				double val = 0;
				// fill out elem based on column type
				switch ((eSQLDataType)paField.dataType)
				{
					case eSQLDataType.sdtDOUBLE:
						val = Convert.ToDouble(paField.val);	
						break;
					case eSQLDataType.sdtINT64:
						val = Convert.ToInt64(paField.val);
						break;
					default:
						elem.YValue = 0;
						break;
				}
				// The column hint is looked up by field index, so ColumnInfos must be at least as
				// long as the value column index.
				if (ci.ColumnInfos[valueIndex].displayHint == (int)eColumnDisplayType.cdtBYTES) 
				{
					// we do the unit conversions here:
					switch ((eUnits)ci.yAxisUnit)
					{
						case eUnits.uBYTES:
							// do nothing
							break;
						case eUnits.uK:
							// For example 2048 bytes with uK gives 2, and with uMB 1048576 bytes
							// gives 1.
							val = val / 1024.0;
							break;
						case eUnits.uMB:				
							val = val / (1024.0 * 1024.0);
							break;
						case eUnits.uGB:
							// we loose a bit of precision here, but who cares anyway
							val = val / (1024.0 * 1024.0 * 1024.0);
							break;
					} 
				}
				if ((int)eGraphType.gtUPTIME == ci.chartType) 
				{
					itemCount += 1;
					// The average uses values before a down point is raised, so downtime counts as
					// 0.
					totalValues += val;

					// Zero would draw no bar, so down periods are plotted at cUptimeDown with a
					// red triangle marker.
					if (val == 0)
					{
						// we special case uptime down as having a value higher than 0
						val = cUptimeDown;
						elem.ForceMarker = true;
						elem.Marker = new ElementMarker(ElementMarkerType.Triangle, 8, Color.Red);
					}
				}
				elem.YValue = val;
				if (-1 != ci.dateTimeCol)
				{
					// we have an x column to use
					PAField paXField = row.Fields[ci.dateTimeCol];
					// The x field is read as whole seconds since 1970 whatever its declared type.
					elem.XDateTime = DateTimeFromtimet64(Convert.ToInt64(paXField.val));
					// NOTE: paXField is just a temporary here -- it isn't an indication 
					// of the type of the X axis data
					// paXField.val better be in seconds since 1970...
				}
				else
				{
					// put name or date in box
					paField = row.Fields[0];
					switch ((eSQLDataType)paField.dataType)
					{
						case eSQLDataType.sdtTEXT:
							elem.Name = paField.val;
							break;
						case eSQLDataType.sdtDOUBLE:
						case eSQLDataType.sdtINT64:
							// Uses the already scaled value as the label.
							elem.Name = elem.YValue.ToString();
							break;
					}
				}
				series.Elements.Add(elem);
			}

			// Average stays 0 when no uptime values were counted, avoiding a division by zero.
			if (0 != itemCount)
			{
				average = totalValues / itemCount;
			}
			return series;
		}

		/// <summary>
		/// Converts seconds since 1970 to local time, for example 86400 gives 2 January 1970
		/// midnight shifted to local time, plus the daylight delta when that date is in daylight
		/// time.
		/// </summary>
		DateTime DateTimeFromtimet64(Int64 time64t)
		{
			System.TimeZone zone1 = System.TimeZone.CurrentTimeZone;
			DateTime baseTime =zone1.ToLocalTime(new DateTime(1970, 1, 1, 0, 0, 0));
			TimeSpan convertedTime = new TimeSpan(time64t * TimeSpan.TicksPerSecond);
			DateTime retDate = baseTime + convertedTime;
			if (zone1.IsDaylightSavingTime(retDate))
			{
				DaylightTime tzinfo = zone1.GetDaylightChanges(retDate.Year);
				retDate += tzinfo.Delta;
			}
			return retDate;
		}
	}
}
