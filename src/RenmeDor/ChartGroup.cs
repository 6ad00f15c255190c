/*
 * Holds a list of charts and passes each settings write on to all of them, so one assignment
 * restyles every chart in the group. The 3D setters cast each chart's first chart area to
 * ChartArea3D, and the axis setters change the X or Y axis of that same first area. A setting
 * reaches only the charts added before it is set, and the properties are write-only, so a group
 * value cannot be read back.
 */
using System.Collections;
using Dundas.Charting.WebControl;
using System.Drawing;

namespace RenmeDor
{
	public class ChartGroup
	{
		/// <summary>
		/// Untyped list; the indexer casts each entry back to Chart.
		/// </summary>
		private ArrayList _charts = new ArrayList();
		
		public ChartGroup()
		{
		}

		public Chart this[ int index ]
		{
			get
			{
				return ( Chart ) _charts[index];
			}
		}

		public int Count
		{
			get
			{
				return _charts.Count;
			}
		}

		public bool Enable3D
		{
			set
			{
				// With no charts added, this setter and every other one does nothing.
				foreach ( Chart c in _charts )
				{
					( ( ChartArea3D ) c.ChartAreas[0] ).Area3DStyle.Enable3D = value;
				}
			}
		}

		public int XAngle
		{
			set
			{
				foreach ( Chart c in _charts )
				{
					( ( ChartArea3D ) c.ChartAreas[0] ).Area3DStyle.XAngle = value;
				}
			}
		}

		public int YAngle
		{
			set
			{
				foreach ( Chart c in _charts )
				{
					( ( ChartArea3D ) c.ChartAreas[0] ).Area3DStyle.YAngle = value;
				}
			}
		}

		public int Perspective
		{
			set
			{
				foreach ( Chart c in _charts )
				{
					( ( ChartArea3D ) c.ChartAreas[0] ).Area3DStyle.Perspective = value;
				}
			}
		}

		public LightStyle Light
		{
			set
			{
				foreach ( Chart c in _charts )
				{
					( ( ChartArea3D ) c.ChartAreas[0] ).Area3DStyle.Light = value;
				}
			}
		}

		public int WallWidth
		{
			set
			{
				foreach ( Chart c in _charts )
				{
					( ( ChartArea3D ) c.ChartAreas[0] ).Area3DStyle.WallWidth = value;
				}
			}
		}

		public StringAlignment AxisXTitleAlignment
		{
			set
			{
				foreach ( Chart c in _charts )
				{
					c.ChartAreas[0].AxisX.TitleAlignment = value;
				}
			}
		}

		public bool AxisXGridLine
		{
			set
			{
				foreach ( Chart c in _charts )
				{
					// True draws solid major grid lines; false resets the line style to NotSet.
					c.ChartAreas[0].AxisX.MajorGrid.LineStyle = value ? ChartDashStyle.Solid : ChartDashStyle.NotSet;
				}
			}
		}

		public bool AxisXInterlaced
		{
			set
			{
				foreach ( Chart c in _charts )
				{
					// Turning interlacing on also forces the band colour to light gray; turning it
					// off leaves the earlier colour in place.
					if ( value )
					{
						c.ChartAreas[0].AxisX.Interlaced = true;
						c.ChartAreas[0].AxisX.InterlacedColor = Color.LightGray;
					}
					else
					{
						c.ChartAreas[0].AxisX.Interlaced = false;
					}
				}
			}
		}

		public bool AxisXMargin
		{
			set
			{
				foreach ( Chart c in _charts )
				{
					c.ChartAreas[0].AxisX.Margin = value;
				}
			}
		}

		public StringAlignment AxisYTitleAlignment
		{
			set
			{
				foreach ( Chart c in _charts )
				{
					c.ChartAreas[0].AxisY.TitleAlignment = value;
				}
			}
		}

		public bool AxisYGridLine
		{
			set
			{
				foreach ( Chart c in _charts )
				{
					c.ChartAreas[0].AxisY.MajorGrid.LineStyle = value ? ChartDashStyle.Solid : ChartDashStyle.NotSet;
				}
			}
		}

		public bool AxisYInterlaced
		{
			set
			{
				foreach ( Chart c in _charts )
				{
					if ( value )
					{
						c.ChartAreas[0].AxisY.Interlaced = true;
						c.ChartAreas[0].AxisY.InterlacedColor = Color.LightGray;
					}
					else
					{
						c.ChartAreas[0].AxisY.Interlaced = false;
					}
				}
			}
		}

		public bool AxisYMargin
		{
			set
			{
				foreach ( Chart c in _charts )
				{
					c.ChartAreas[0].AxisY.Margin = value;
				}
			}
		}

		/// <summary>
		/// There is no null or duplicate check; a chart added twice receives every later setting
		/// twice.
		/// </summary>
		public void Add( Chart chart )
		{
			_charts.Add( chart );
		}

		public void Remove( Chart chart )
		{
			// ArrayList.Remove drops only the first matching entry and does nothing if the chart
			// is absent.
			_charts.Remove( chart );
		}
	}
}
