/*
 * Maps the chart description and data-set XML onto objects through XmlSerializer attributes.
 * ChartInfo holds the chart settings, the output files and per-column display rules, and PADataSet
 * holds rows of typed text fields. Every collection is stored in a private ArrayList and exposed
 * as an array property whose setter replaces the list and whose getter returns a copy.
 */
using System;
using System.Collections;
using System.Xml.Serialization;
namespace ChartsDN 
{
	[XmlRoot("chartInfo")]
	public class ChartInfo 
	{ 
		private ArrayList files = new ArrayList();
		private ArrayList columnInfos = new ArrayList();
		[XmlElement] public int chartType;
		/// <summary>
		/// A value of -1 means there is no x column. Any other value is the index of the field
		/// holding seconds since 1970.
		/// </summary>
		[XmlElement] public int dateTimeCol;
		[XmlElement] public string outputDirectory;
		/// <summary>
		/// Used as an index into the chart's unit label array, so it must stay within that array's
		/// range.
		/// </summary>
		[XmlElement] public int yAxisUnit;
		[XmlElement] public string reportTitle;
		[XmlElement] public ExtraLegend extraLegend;

		[XmlArray(ElementName="files"),
		XmlArrayItem(ElementName="file", Type=typeof(ChartFileInfo))]
		public ChartFileInfo[] Files 
		{
			set 
			{
				// A null assignment leaves the current entries in place, so the getter still
				// returns an empty array rather than null.
				if (value == null) return;
				files.Clear();
				foreach(ChartFileInfo cf in value) 
				{
					files.Add(cf);
				}
			}
			get 
			{
				// Each read builds a new array. Writing into a returned array leaves the stored
				// list unchanged, so assign a whole new array instead.
				ChartFileInfo [] cfArray = new ChartFileInfo[files.Count];
				files.CopyTo(cfArray);
				return cfArray;
			}
		}	

		[XmlArray(ElementName="columnInfos"),
		XmlArrayItem(ElementName="columnInfo", Type=typeof(ColumnInfo))]
		public ColumnInfo[] ColumnInfos
		{
			set 
			{
				if (value == null) return;
				columnInfos.Clear();
				foreach(ColumnInfo ci in value) 
				{
					columnInfos.Add(ci);
				}
			}
			get 
			{
				ColumnInfo [] ciArray = new ColumnInfo[columnInfos.Count];
				columnInfos.CopyTo(ciArray);
				return ciArray;
			}
		}
	} 

	public class ExtraLegend
	{
		private ArrayList items = new ArrayList();
		[XmlElement("title")] public string title;

		[XmlArray(ElementName="items"),
			XmlArrayItem(ElementName="item", Type=typeof(string))]
		public string[] Items 
		{
			set 
			{
				if (value == null) return;
				items.Clear();
				foreach(string item in value) 
				{
					items.Add(item);
				}
			}
			get 
			{
				string[] itemArray = new string[items.Count];
				items.CopyTo(itemArray);
				return itemArray;
			}
		}
	}

	public class ChartFileInfo 
	{
		[XmlElement] public int width; 
		[XmlElement] public int height;
		[XmlElement(ElementName="filename")] public string fileName;
	} //ChartFileInfo

	public class ColumnInfo 
	{
		[XmlElement(ElementName="display", DataType="boolean")]
		public bool bDisplay;
		[XmlElement] public int displayHint; 
	} 

	[XmlRoot("dataset")]
	public class PADataSet
	{
		private ArrayList rows = new ArrayList();
		[XmlElement("title")] public string dataSetTitle;
		[XmlElement("instanceID")] public string dataSetInstanceID;

		[XmlArray(ElementName="rows"),
		XmlArrayItem(ElementName="r", Type=typeof(PARow))]
		public PARow[] Rows
		{
			set 
			{
				if (value == null) return;
				rows.Clear();
				foreach(PARow row in value) 
				{
					rows.Add(row);
				}
			}
			get 
			{
				PARow[] rowArray = new PARow[rows.Count];
				rows.CopyTo(rowArray);
				return rowArray;
			}
		}
	}

	public class PARow
	{
		private ArrayList fieldList = new ArrayList();

		/// <summary>
		/// With no array wrapper, each f element sits directly inside its row element.
		/// </summary>
		[XmlElement("f")]
		public PAField[] Fields
		{
			set 
			{
				if (value == null) return;
				fieldList.Clear();
				foreach(PAField field in value) 
				{
					fieldList.Add(field);
				}
			}
			get 
			{
				PAField[] fieldArray = new PAField[fieldList.Count];
				fieldList.CopyTo(fieldArray);
				return fieldArray;
			}
		}
	}

	public class PAField
	{
		[XmlAttribute("ft")] public int dataType;
		/// <summary>
		/// Kept as text and converted according to dataType when charted. It stays empty if the
		/// attribute is absent.
		/// </summary>
		[XmlAttribute("v")] public string val = "";
	}
}
