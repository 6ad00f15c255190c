/*
 * Abstract user control that only declares style-related properties, a current tab index and an
 * apply-all operation, leaving every implementation to subclasses.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RenmeDor
{
	public abstract class ASStyles : BaseUserControl
	{		
		public abstract Style DimensionStyle {get;}
		public abstract Style MemberStyle { get;}
		public abstract Style SubtotalStyle {get;}
		public abstract Style GrandtotalStyle {get;}
		public abstract ASDefaultStyles DefaultStyleProp {get;}
		public abstract ASCustomStyles CustomStyleProp {get;}
		public abstract int CurrentTab { get;}
		public abstract void ApplyAllStyles();
	}
}
