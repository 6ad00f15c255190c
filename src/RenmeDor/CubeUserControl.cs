/*
 * Base user control that reads a cube schema from its component and fills drop-down lists with the
 * schema's measures and dimensions. It also converts names between bracketed dotted form and plain
 * dotted form. The measure and dimension properties call LoadCubeSchema again on every read and
 * return null when there is no component, and the list fillers treat that null as an empty list.
 */
using System;
using RenmeDor;
using RenmeDor.Adapter.StdInterface;
using System.Web.UI.WebControls;
using System.Collections.Specialized;
using System.Collections;

namespace RenmeDor
{
	public class CubeUserControl : BaseUserControlV2
	{
		protected CubeSchema Schema
		{
			get
			{
				if ( Component == null )
				{
					return null;
				}
				else
				{
					return ( CubeSchema ) Component.Invoke( "LoadCubeSchema", null );
				}
			}
		}

		protected StringCollection Measures
		{
			get
			{
				if( this.Schema == null )
				{
					return null;
				}
				return this.Schema.Measures;
			}
		}
		
		protected ArrayList Dimensions
		{
			get
			{
				if( this.Schema == null )
				{
					return null;
				}
				return this.Schema.Dimensions;
			}
		}
		
		protected void ListMeasures( DropDownList dropdown )
		{
			dropdown.Items.Clear();
			StringCollection list = Measures;
			if ( list != null )
			{
				foreach ( string s in list )
				{
					dropdown.Items.Add( s );
				}				
			}
		}

		protected void ListDimensions( DropDownList dropdown )
		{
			dropdown.Items.Clear();
			ArrayList list = Dimensions;
			if ( list != null )
			{
				foreach ( Dimension d in list )
				{
					string[] s = d.Name.Split( '.' );
					// Only two-part dimension names are listed: "Time.Year" shows as
					// "[Time].[Year]" and keeps "Time.Year" as its value.
					if ( s.Length == 2 )
					{
						dropdown.Items.Add( new ListItem( string.Format( "[{0}].[{1}]", s[0], s[1] ), d.Name ) );
					}
				}
			}
		}

		protected bool IsQualifiedName( string name )
		{
			foreach( string item in name.Split( '.' ) )
			{
				string s = item.Trim();
				// Every dotted part must be bracketed after trimming, so "[Time].Year" fails on
				// its second part.
				if ( !( s.StartsWith( "[" ) && s.EndsWith( "]" ) ) )
				{
					return false;
				}
			}

			return true;
		}

		protected string GetDimensionName( string name )
		{
			if ( IsQualifiedName( name ) )
			{
				string[] split = name.Split( '.' );
				string result = string.Empty;
				
				for ( int n = 0; n < split.Length; n++ )
				{
					if ( n > 0 )
					{
						result += ".";
					}
					string part = split[n].Trim();
					// Removes the first and last character of each trimmed part, so "[Time] .
					// [Year]" gives "Time.Year".
					result += part.Substring( 1, part.Length-2 );
				}
				return result;
			}

			return name;
		}

		protected string QualifyName( string name )
		{
			if ( string.IsNullOrEmpty(name) )
				return string.Empty;

			// Every part of a name not bracketed in full is wrapped, so "[Time].Year" becomes
			// "[[Time]].[Year]".
			if ( !IsQualifiedName( name ) )
			{
				string[] split = name.Split( '.' );
				string result = string.Empty;
				
				for ( int n = 0; n < split.Length; n++ )
				{
					if ( n > 0 )
					{
						result += ".";
					}
					result += ( "[" + split[n] + "]" );
				}
				return result;
			}

			return name;
		}

		protected string DequalifyName( string name )
		{
			if ( string.IsNullOrEmpty(name) )
				return string.Empty;
			
			string[] split = name.Split( '.' );
			// Keeps only the last part and removes every bracket, so "[Measures].[Sales]" gives
			// "Sales".
			return split[split.Length-1].Replace( "[", "" ).Replace( "]", "" );
		}

		protected IMdxLevel FindMeasure( string name )
		{
			// Looks the name up among the levels of the Measures dimension returned by
			// FindDimension.
			return ( ( IMdxDimension ) InvokeMethod( "FindDimension", new object[] { "Measures" } ) ).Levels[name];
		}
	}
}
