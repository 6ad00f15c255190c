using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using RenmeDor.OEMObjectModel;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.Template;
using RenmeDor.Common;
using System.Data.SqlClient;
public partial class dashboard_templates_templates_QuarterlyPerformance_Settings : BasePage
{
    #region --------------- property define -----------------
    #endregion
    #region --------------- Events Processing-----------------
    protected void Page_Load(object sender, EventArgs e)
    {
        SetContext();
        SetVisibility();
        // Fill the lists only on the first request, so that on postback the view state keeps the
        // user's choices instead of resetting them.
        if (!IsPostBack)
        {
            // Clear the organisation parent kept in session so that no earlier page's choice
            // carries into this one.
            Session[Constants.SESSION_ORG_PARENT] = null;
            Session[Constants.SESSION_ORG_PARENT_DISPLAY] = null;
            LoadAttribute(ddlMeasure, Tools.QALoadType.Measure);
            LoadAttribute(ddlAttribute, Tools.QALoadType.Attribute);
            LoadAttribute(ddlTime, Tools.QALoadType.TimeDim);
            Session.Remove(Constants.SESSION_SAVED_DIM_EXPAND_INFO);
            Undestory();
        }
    }
    protected void Page_Init(object sender, EventArgs e)
    {
        // Runs before Page_Load, so status and temporary objects are cleared before the lists are
        // built.
        StatusHelper.ClearAllStatus();
        StatusHelper.ClearAllTempObject();
    }
    protected void Page_PreRender(object sender, EventArgs e)
    {
        BasePageUI.UIControls.Tools.SetDefaultButton(this.Page);
    }
    protected void ddlMeasure_SelectedIndexChanged(object sender, EventArgs e)
    {
    }
    /// <summary>
    /// Fills a list with each item's Value as its text and its Key as its value, then selects the
    /// first item. The Create checks treat a first item with value "-1" as "nothing chosen".
    /// </summary>
    private void LoadAttribute(DropDownList ddl, Tools.QALoadType qaType)
    {
        ddl.Items.Clear();
        var _attrList = Tools.GetRelatedAttribute(SearchQueueMeta, KPIType.AttributeMeta, qaType);
        foreach (var item in _attrList)
        {
            ddl.Items.Add(new ListItem(item.Value, item.Key));
        }
        ddl.SelectedIndex = 0;
    }
    /// <summary>
    /// 建立Qurterly Performance，參照旋鈕1281：
    /// 按下Create按鈕時，後端程式會自動建立12個新的attribute（每月一個），
    /// 這12個新的attribute會使用完全相同的Source，唯一的差別是Formula使用不同的SLICE()來切分12個月份；
    /// 這些新建立的12個attributes，還會清除與其他任何Dimension的關聯、沒有finalize、不屬於任何SG、並設定UBOE=’9′。
    /// </summary>
    protected void btnCreate_Click(object sender, EventArgs e)
    {
        string message = "";
        string _newAttrName = "";
        //* 問客戶選取哪個Target
        if (ddlTarget.SelectedIndex == 0 && ddlTarget.SelectedValue == "1")
        {
            message = "Please select target value";
            return;
        }

        //* 問客戶選取哪個Measure
        if (ddlMeasure.SelectedIndex == 0 && ddlMeasure.SelectedValue == "-1")
        {
            message = "Please select Measure";
            return;
        }
        //* 問客戶選取哪個Attribute
        if (ddlAttribute.SelectedIndex == 0 && ddlAttribute.SelectedValue == "-1")
        {
            message = "Please select Attribute";
            return;
        }
        //* 問客戶選取哪個Time Hierarchy
        if (ddlTime.SelectedIndex == 0 && ddlTime.SelectedValue == "-1")
        {
            message = "Please select Time Hierarchy";
            return;
        }
        //* 以客戶選取的measure, target value, attribute, time 為基礎，列出12個月每個月的該Measure
        //* 問客戶新的Attribute的Attribute Name（參照旋鈕1208）
        ///1203改成介面一開始就有輸入欄
        _newAttrName = tb_attributeNewname.Text;
        // Stop on a null or empty name before calling any lookup on it.
        if(string.IsNullOrEmpty(_newAttrName))
        {
            MessageBox(Resources.I18N.GetString("ui", "LB_278437C1-78B7-4D9A-8E70-A1DAF60D172B", Language.CurrentUICulture, "Please input Attribute New Name"), "R-volution");
            return;
        }
        // A false result means the name is already in use. Only when this check passes do the
        // measure, target value and label, the name, and the parsed attribute and time keys go to
        // CreateNewQP. int.Parse needs those two list values to be integers.
        if (Tools.CheckAttributeName(SearchQueueMeta, _newAttrName) == false)
        {
            MessageBox(Resources.I18N.GetString("ui", "LB_25000DA8-7E72-4232-8709-5034CF480F90", Language.CurrentUICulture, "Attribute Name has already existed"), "R-volution");
            return;
        }
        //* 以客戶輸入之attribute name prefix，建立12個新的attributes：
        Tools.CreateNewQP(
            SearchQueueMeta
            , ddlMeasure.SelectedValue
            , ddlTarget.SelectedValue
            , ddlTarget.SelectedItem.Text
            , _newAttrName
            , int.Parse(ddlAttribute.SelectedValue)
            , int.Parse(ddlTime.SelectedValue)

            );
    }
    #endregion
}
