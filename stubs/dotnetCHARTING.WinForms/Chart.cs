// Stand-in for the dotnetCHARTING WinForms charting library, a renderer that can't be had here. It
// keeps only what ChartsDN sets, and draws a plain chart: the title, and one bar per element of
// each series, labelled with its value. The Application key is only kept: nothing checks it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace dotnetCHARTING.WinForms
{
	public enum ImageFormat { Png }

	public enum TitleBoxPosition { FullBottom }

	public enum ChartType { Combo, ComboHorizontal, Pies }

	public enum SeriesType { Bar, Line, Pie }

	public enum EmptyElementMode { PlotZero }

	public enum ElementMarkerType { Triangle }

	public class Chart
	{
		public string Application;
		public string TempDirectory;
		public string Title;
		public string Margin;
		public int Width;
		public int Height;
		public int ChartAreaSpacing;
		public ChartType Type;
		public FileManager FileManager;
		public TitleBox TitleBox = new TitleBox();
		public LegendBox LegendBox = new LegendBox();
		public ChartArea ChartArea = new ChartArea();
		public Axis YAxis = new Axis();
		public SeriesCollection SeriesCollection = new SeriesCollection();

		public Chart()
		{
			FileManager = new FileManager(this);
		}

		/// <summary>
		/// Every series is drawn as bars here, whatever Type or Series.Type says, and Margin,
		/// padding, ScaleRange, Minimum, Interval and EmptyElement are never read; the real library
		/// draws line and pie series and applies these settings.
		/// </summary>
		public Bitmap GetChartBitmap()
		{
			Bitmap bitmap = new Bitmap(Width, Height);
			using (Graphics g = Graphics.FromImage(bitmap))
			using (Font font = new Font(FontFamily.GenericSansSerif, 8))
			{
				g.Clear(Color.White);
				float top = g.MeasureString(Title ?? "", font).Height + 4;
				g.DrawString(Title ?? "", font, Brushes.Black, 2, 2);
				g.DrawString(YAxis.Label.Text ?? "", font, Brushes.Black, 2, top);
				bool legend = LegendBox.Visible && (LegendBox.Title != null || LegendBox.Entries.Count > 0);
				if (legend)
				{
					g.DrawString(LegendBox.Title + "\n" + String.Join("\n", LegendBox.Entries), font, Brushes.Black, Width * 3 / 4, top);
				}
				List<Element> elements = new List<Element>();
				foreach (Series series in SeriesCollection) elements.AddRange(series.Elements);
				double max = YAxis.Maximum;
				if (Double.IsNaN(max)) foreach (Element e in elements) max = Double.IsNaN(max) ? e.YValue : Math.Max(max, e.YValue);
				float plotTop = top + 2 * font.Height, plotHeight = Height - plotTop - 2;
				float slot = (legend ? Width * 3 / 4 : Width) / (float)Math.Max(1, elements.Count);
				for (int i = 0; i < elements.Count; i++)
				{
					Element e = elements[i];
					float h = max > 0 ? (float)(Math.Max(0, e.YValue) / max * plotHeight) : 0;
					using (Brush brush = new SolidBrush(e.Marker != null ? e.Marker.Color : Color.SteelBlue))
					{
						g.FillRectangle(brush, i * slot + slot / 8, Height - 2 - h, slot * 3 / 4, h);
					}
					g.DrawString(e.YValue.ToString("0.##"), font, Brushes.Black, i * slot, Height - 2 - h - font.Height);
				}
			}
			return bitmap;
		}
	}

	public class FileManager
	{
		private Chart chart;
		public int FileQuality;
		public ImageFormat ImageFormat;
		public TimeSpan CleanupPeriod;
		public string FileName;

		public FileManager(Chart chart)
		{
			this.chart = chart;
		}

		public void SaveImage(Bitmap bitmap, bool replace)
		{
			bitmap.Save(Path.Combine(chart.TempDirectory, FileName), System.Drawing.Imaging.ImageFormat.Png);
		}
	}

	public class TitleBox
	{
		public TitleBoxPosition Position;
		public int Padding;
	}

	public class LegendBox
	{
		public bool Visible = true;
		public string Title;
		public List<string> Entries = new List<string>();
	}

	public class ChartArea
	{
		public int Padding;
	}

	public class Axis
	{
		public ScaleRange ScaleRange = new ScaleRange();
		public Label Label = new Label();
		public double Maximum = Double.NaN;
		public double Minimum = Double.NaN;
		public double Interval;
		public AxisTick ZeroTick;
	}

	public class ScaleRange
	{
		public double ValueHigh;
		public double ValueLow;
	}

	public class Label
	{
		public string Text;
	}

	public class AxisTick { }

	public class SeriesCollection : List<Series>
	{
		public void Add(SeriesCollection seriesCollection)
		{
			AddRange(seriesCollection);
		}
	}

	public class Series
	{
		public string Name;
		public SeriesType Type;
		public EmptyElement EmptyElement = new EmptyElement();
		public LegendEntry LegendEntry = new LegendEntry();
		public List<Element> Elements = new List<Element>();
	}

	public class EmptyElement
	{
		public EmptyElementMode Mode;
	}

	public class LegendEntry
	{
		public string Value;
	}

	public class Element
	{
		public string Name;
		public double YValue;
		public DateTime XDateTime;
		public bool ForceMarker;
		public ElementMarker Marker;
	}

	public class ElementMarker
	{
		public ElementMarkerType Type;
		public int Size;
		public Color Color;

		public ElementMarker(ElementMarkerType type, int size, Color color)
		{
			Type = type;
			Size = size;
			Color = color;
		}
	}
}
