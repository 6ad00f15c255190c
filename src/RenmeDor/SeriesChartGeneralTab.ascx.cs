/*
 * Edits one series member in a chart dialog. LoadProperties fills radio buttons and text boxes
 * from Member, and SaveProperties writes them back. The dimension being edited is kept as a clone
 * in session under "SeriesDim" between postbacks, so edits do not touch the member's own dimension
 * until save copies a clone back. CreateDimension rebuilds that dimension from the dimension text
 * box through InvokeMethod; if it returns null, the box is reset to the stored dimension's name.
 * RegisterDropdowns wires three selector dialogs to the host's container and part.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Infragistics.WebUI.UltraWebTab;
using RenmeDor;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.Template;

public class SeriesChartGeneralTab : ScorecardUserControl
{
	#region Properties
	// session
	protected IMdxDimension Dimension 
	{
		// Null until something is stored; the value is shared by every instance of this control in
		// the same session.
		get { return ((IMdxDimension)Session["SeriesDim"]); }
		set { Session["SeriesDim"] = value; }
	}

	// member - could be null
	private bool _editMode				= false;
	public bool IsEditMode
	{
		get { return (_editMode); }
		set { _editMode = value; }
	}
	private IMdxSeriesMember _member	= null;
	public IMdxSeriesMember Member
	{
		get { return(_member); }
		set { _member = value; }
	}
	#endregion


	#region Private methods
	private void InitDimension()
	{
		// Cloning keeps later edits to the session copy away from the member's dimension.
		if (_member != null && _member.Dimension != null)
		{
			this.Dimension = (IMdxDimension)((ICloneable)(_member.Dimension)).Clone();
		}
		else
		{
			CreateDimension();
		}
	}
	private void CreateDimension()
	{
		TextBox txtDimension = (TextBox)this.FindControl("txtDimension");
		IMdxDimension dim = (IMdxDimension)InvokeMethod("CreateDimension", GetDimensionName(txtDimension.Text));
		if (dim != null)
		{
			this.Dimension = dim;
		}
		else if (this.Dimension != null)
		{
			// The text box is corrected only when creation fails and an earlier dimension exists;
			// if both are null, the text stays and Dimension remains null.
			txtDimension.Text = QualifyName(this.Dimension.Name);
		}
	}
	#endregion


	#region Overridden methods
	public override void LoadProperties(DialogPageV2 hostForm)
	{
		base.LoadProperties(hostForm);

		// types
		RadioButton rdoKPI = (RadioButton)FindControl("rdoKPI");
		RadioButton rdoMDX = (RadioButton)FindControl("rdoMDX");
		RadioButton rdoMeasure = (RadioButton)FindControl("rdoMeasure");
		RadioButton rdoValue = (RadioButton)FindControl("rdoValue");
		RadioButton rdoGoal = (RadioButton)FindControl("rdoGoal");
		RadioButton rdoLarge = (RadioButton)FindControl("rdoLarge");
		RadioButton rdoMedium = (RadioButton)FindControl("rdoMedium");
		RadioButton rdoSmall = (RadioButton)FindControl("rdoSmall");

		// boxes
		TextBox txtDimension = (TextBox)FindControl("txtDimension");
		TextBox txtKPI = (TextBox)FindControl("txtKPI");
		TextBox txtMDX = (TextBox)FindControl("txtMDX");
		TextBox txtMeasure = (TextBox)FindControl("txtMeasure");
		TextBox txtDisplayName = (TextBox)FindControl("txtDisplayName");

		if (_member != null)
		{
			txtDisplayName.Text = _member.Caption;

			if (_member.SeriesDimension != null)
			{
				txtDimension.Text = QualifyName(_member.SeriesDimension.Name);
			}

			// Each radio button is set by equality, so a type that matches none of them leaves all
			// three unchecked.
			rdoMeasure.Checked = (_member.Value.Type == ScorecardValueType.Measure);
			rdoKPI.Checked = (_member.Value.Type == ScorecardValueType.KPI);
			rdoMDX.Checked = (_member.Value.Type == ScorecardValueType.MDX);

			rdoValue.Checked = (_member.Value.KPIType == ScorecardKPIType.Value);
			rdoGoal.Checked = (_member.Value.KPIType == ScorecardKPIType.Goal);

			txtMeasure.Text = _member.Value.Measure;
			txtKPI.Text = _member.Value.KPI;
			txtMDX.Text = _member.Value.MDX;

			rdoLarge.Checked = (_member.Size == ElementSize.Large);
			rdoMedium.Checked = (_member.Size == ElementSize.Medium);
			rdoSmall.Checked = (_member.Size == ElementSize.Small);

			// Note: Dimension is for display purpose which have to be re-assigned before saving
			this.Dimension = (_member.SeriesDimension != null) ? (IMdxDimension)((ICloneable)(_member.SeriesDimension)).Clone() : null;
		}
		else
		{
			InitDimension();
		}
	}
	/// <summary>
	/// Precondition: Member must be set, because its properties are written below without a null
	/// check.
	/// </summary>
	public override bool SaveProperties()
	{
		base.SaveProperties();

		// types
		RadioButton rdoKPI = (RadioButton)FindControl("rdoKPI");
		RadioButton rdoMDX = (RadioButton)FindControl("rdoMDX");
		RadioButton rdoMeasure = (RadioButton)FindControl("rdoMeasure");
		RadioButton rdoValue = (RadioButton)FindControl("rdoValue");
		RadioButton rdoGoal = (RadioButton)FindControl("rdoGoal");
		RadioButton rdoLarge = (RadioButton)FindControl("rdoLarge");
		RadioButton rdoMedium = (RadioButton)FindControl("rdoMedium");
		RadioButton rdoSmall = (RadioButton)FindControl("rdoSmall");

		// boxes
		TextBox txtDimension = (TextBox)FindControl("txtDimension");
		TextBox txtKPI = (TextBox)FindControl("txtKPI");
		TextBox txtMDX = (TextBox)FindControl("txtMDX");
		TextBox txtMeasure = (TextBox)FindControl("txtMeasure");
		TextBox txtDisplayName = (TextBox)FindControl("txtDisplayName");

		// this is for display purpose
		if (this.Dimension == null || GetDimensionName(txtDimension.Text) != this.Dimension.Name)
		{
			CreateDimension();
		}
		// If no dimension could be created or found, the member keeps its previous
		// SeriesDimension.
		if (this.Dimension != null)
		{
			_member.SeriesDimension = (IMdxDimension)((ICloneable)this.Dimension).Clone();
		}

		// properties
		_member.Caption = txtDisplayName.Text;
		// Measure takes priority over KPI; if neither is checked, the type falls back to MDX.
		_member.Value.Type = rdoMeasure.Checked ? ScorecardValueType.Measure
			: (rdoKPI.Checked ? ScorecardValueType.KPI : ScorecardValueType.MDX);
		// Goal is chosen whenever Value is unchecked.
		_member.Value.KPIType = rdoValue.Checked ? ScorecardKPIType.Value : ScorecardKPIType.Goal;
		_member.Value.Measure = txtMeasure.Text;
		_member.Value.KPI = txtKPI.Text;
		_member.Value.MDX = txtMDX.Text;
		if (rdoLarge.Checked)
		{
			_member.Size = ElementSize.Large;
		}
		else if (rdoMedium.Checked)
		{
			_member.Size = ElementSize.Medium;
		}
		else
		{
			// Small is the default when neither Large nor Medium is checked.
			_member.Size = ElementSize.Small;
		}

		// This method returns true whenever it completes; the base result is ignored.
		return (true);
	}
	#endregion


	#region Protected & Public methods
	protected void RegisterDropdowns()
	{
		TextBox txtDimension = (TextBox)this.FindControl("txtDimension");
		TextBox txtKPI = (TextBox)this.FindControl("txtKPI");
		TextBox txtMeasure = (TextBox)this.FindControl("txtMeasure");
		
		// Each selector URL carries the container and part IDs so the dialog can locate this part.
		RegisterDropdownDialog(txtDimension, "btnDimension", string.Format("../quickchart/DimensionSelector.aspx?containerId={0}&partId={1}&dimindex=-1", HostForm.ContainerId, HostForm.PartId));
		RegisterDropdownDialog(txtMeasure, "btnMeasure", string.Format("../map/popup/MeasureSelector.aspx?containerId={0}&partId={1}&param=", HostForm.ContainerId, HostForm.PartId));
		RegisterDropdownDialog(txtKPI, "btnKPI", string.Format("../quickchart/KPISelector.aspx?containerId={0}&partId={1}&param=", HostForm.ContainerId, HostForm.PartId));
	}
	#endregion
}
