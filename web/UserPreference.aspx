<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="UserPreference.aspx.cs" Inherits="RenmeDor.UserPreference" %>
<%@ Register Src="~/dashboard/dialogs/report/ExportOptionCtrl.ascx" TagName="ExportOptionCtrl" TagPrefix="uc1" %>

<!DOCTYPE HTML PUBLIC "-//W3C//DTD HTML 4.0 Transitional//EN" >
<html>
<head runat="server">
    <title>DatabaseConfig</title>
    <link href="default2018.css" type="text/css" rel="stylesheet" />
    <link rel="stylesheet" href="UserPreference.css">
    <script type="text/javascript">
        function window_onload() {
            var chkRowHierarchy = document.getElementById('chkRowHierarchy');
            var rCellStyle = document.getElementById('rCellStyle');

            rCellStyle.style.visibility = chkRowHierarchy.checked ? '' : 'hidden';
            chkRowHierarchy.onchange = function () {
                rCellStyle.style.visibility = chkRowHierarchy.checked ? '' : 'hidden';
            }
        }
    </script>
</head>
<body onload="return window_onload()">
    <form id="Form1" method="post" runat="server">


<div class="tabs">

  <input type="radio" id="tab1" name="tab-control" checked>
  <input type="radio" id="tab2" name="tab-control">
  <input type="radio" id="tab3" name="tab-control">
  <ul>
    <li title="Features"><label for="tab1" role="button"><asp:Label ID="lblLogo" runat="server" Font-Size="12pt" Font-Bold="True">個人化的設定</asp:Label></label></li>
    <li title="Delivery Contents"><label for="tab2" role="button"><asp:Label ID="Label2" runat="server" Font-Size="12pt">Export Option</asp:Label></label></li>
    <li title="Shipping"><label for="tab3" role="button"><asp:Label ID="Label4" runat="server" Font-Size="12pt">CSV</asp:Label></label></li>
  </ul>

  <div class="slider">
    <div class="indicator"></div>
  </div>
  <div class="content">
    <section>
    <table cellspacing="4" cellpadding="2">
        <tr>
            <td>
                <asp:Label ID="Label7" runat="server">電子郵件</asp:Label>
            </td>
            <td>
                <asp:TextBox ID="txtEMail" runat="server" Width="300px"></asp:TextBox>
            </td>
        </tr>
        <tr>
            <td colspan="2">
                <div style="display: inline; height: 5px;font-size:1pt;">&nbsp;
                </div>
            </td>
        </tr>
        <tr>
            <td>
                <asp:Label ID="Label5" runat="server">使用者的慣用語言</asp:Label>
            </td>
            <td>
                <asp:DropDownList ID="ddlPreferedLanguage" runat="server" Width="300px"></asp:DropDownList>
            </td>
        </tr>
        <tr>
            <td>
                <asp:Label ID="Label9" runat="server" Text="Number Format"></asp:Label>
            </td>
            <td>
                <asp:DropDownList ID="ddlCurrentFormat" runat="server" Width="300px"></asp:DropDownList>
            </td>
        </tr>
        <tr>
            <td width="150px">
                <asp:Label ID="Label8" runat="server">資料瀏覽每頁筆數</asp:Label>
            </td>
            <td>
                <asp:DropDownList ID="ddlRowsPerPage" runat="server" Width="300px">
                    <asp:ListItem Value="15" Selected="True">15</asp:ListItem>
                    <asp:ListItem Value="30">30</asp:ListItem>
                    <asp:ListItem Value="50">50</asp:ListItem>
                </asp:DropDownList>
            </td>
        </tr>
        <!--k161130-->
        <tr>
            <td>
                <asp:Label ID="lbChartDefaultFont" runat="server">Chart Default Font</asp:Label>
            </td>
            <td>
                <asp:DropDownList ID="txtChartDefaultFont" runat="server" Width="280px"></asp:DropDownList>
            </td>
        </tr>
         <tr>
            <td>
                <asp:Label ID="lbReportFontSize" runat="server">Report Font Size</asp:Label>
            </td>
            <td>
                <asp:RadioButton ID="rdoFontDefault" runat="server" GroupName="a" Text="A" />
                &nbsp;
                <asp:RadioButton ID="rdoFontMedium" runat="server" GroupName="a" Font-Size="Medium" Text="A" />
                &nbsp;
                <asp:RadioButton ID="rdoFontLarge" runat="server" GroupName="a" Font-Size="Large" Text="A" />
            </td>
        </tr>
        <tr>
            <td>
                <asp:Label ID="lbMobileSwitchSheet" runat="server">Mobile View</asp:Label>
            </td>
            <td>
                <asp:CheckBox ID="chkMobileSwitchSheet" runat="server" Text="Scroll to switch sheet in mobile view" />
            </td>
        </tr>

        <tr>
            <td>
                <asp:Label ID="Label3" runat="server">預設的首頁</asp:Label>
            </td>
            <td>
                <asp:DropDownList ID="ddlDefaultHomePage" runat="server" Width="300px"></asp:DropDownList>
            </td>
        </tr>
        <tr>
            <td>
                <asp:Label ID="Label1" runat="server">頁首</asp:Label>
            </td>
            <td>
                <asp:CheckBox ID="chkHideBanner" runat="server" Text="隱藏頁首" />
            </td>
        </tr>

        <tr>
            <td>
                <asp:Label ID="lbAutoSaveRepeat" runat="server" Text="Report Auto Save Prompt"></asp:Label>
            </td>
            <td>
                    <asp:DropDownList ID="ddlAutoSaveRepeat" runat="server">
                        <asp:ListItem Value="-1" />
                        <asp:ListItem Value="0" />
                        <asp:ListItem Value="1" />
                        <asp:ListItem Value="3" />
                        <asp:ListItem Value="5" />
                        <asp:ListItem Value="10" />
                        <asp:ListItem Value="20" />
                        <asp:ListItem Value="30" />
                    </asp:DropDownList>
            </td>
        </tr>
    </table>
    </section>
    <section>
    <table cellspacing="4" cellpadding="2">
        <tr>
            <td colspan="2">
                <uc1:ExportOptionCtrl ID="eoc" runat="server" />
            </td>
        </tr>

        <tr>
            <td colspan="2">
                <div style="display: inline; height: 5px;font-size:1pt;">&nbsp;
                </div>
            </td>
        </tr>
         <tr>
            <td colspan="2">
                <div style="display: inline; height: 5px;font-size:1pt;">&nbsp;
                </div>
            </td>
        </tr>
    </table>
    </section>
    <section>
    <table cellspacing="4" cellpadding="2">
    <tr id="rowDelimeter" runat="server">
    <td>
    <asp:Label ID="Label6" runat="server" Text="Delimiter"></asp:Label>
    </td>
    <td>
    <asp:RadioButton ID="rdoTab" runat="server" Text="Tab" GroupName="c" />
    <asp:RadioButton ID="rdoSemicolon" runat="server" Text="Semicolon" GroupName="c" />
    <asp:RadioButton ID="rdoComma" runat="server" Text="Comma" GroupName="c" />
    <asp:RadioButton ID="rdoSpace" runat="server" Text="Space" GroupName="c" />
    <asp:RadioButton ID="rdoOther" runat="server" Text="Other:" GroupName="c" />
    </td>
    <td>
    <asp:TextBox ID="txtDelimeter" runat="server" Width="43px" MaxLength="1"></asp:TextBox>
    </td>
    </tr>
    <tr id="rowQualifier" runat="server">
    <td>
    <asp:Label ID="Label10" runat="server" Text="Text Qualifier"></asp:Label>
    </td>
    <td>
    <asp:RadioButton ID="rdoNone" runat="server" Text="None" GroupName="d" />
    <asp:RadioButton ID="rdoSingleQuote" runat="server" Text="Single Quote" GroupName="d" />
    <asp:RadioButton ID="rdoDoubleQuote" runat="server" Text="Double Quote" GroupName="d" />
    </td>
    <td>
    &nbsp;
    </td>
    </tr>
    <tr id="rowHeader" runat="server">
    <td colspan="3">
    <asp:CheckBox ID="chkColumnHeader" runat="server" Text="Include Column Header" />
    </td>
    </tr>
    <tr id="rowHierarchy" runat="server" style="width:170px">
    <td>
    <asp:CheckBox ID="chkColumnHierarchy" runat="server" Text="Include Column Hierarchy" />
    </td>
    <td colspan="2">
    <asp:CheckBox ID="chkRowHierarchy" runat="server" Text="Include Row Hierarchy" />
    </td>
    </tr>
    <tr id="rCellStyle" runat="server" style="visibility:hidden">
    <td colspan="3">
    <asp:Label ID="Label11" runat="server" Text="Cell Style"></asp:Label>
    <asp:RadioButton ID="rdoHierarchicalCSV" runat="server" Text="Hierarchical" GroupName="csv" />
    <asp:RadioButton ID="rdoFlatCSV" runat="server" Text="Flat" GroupName="csv" />
    </td>
    </tr>
    </table>
    </section>
  </div>
</div>

<table id="mainTable" cellspacing="4" cellpadding="2">
<tr>
<td colspan="2">
<div style="display: inline; height: 5px;font-size:1pt;">&nbsp;</div>
</td>
</tr>
<tr>
<td colspan="2">
<asp:Button ID="btnOk" runat="server" Width="56px" Text="確定" TabIndex="6" OnClick="btnOk_Click" />
<div style="display: inline; width: 8px;"></div>
<asp:Button ID="btnCancel" runat="server" Width="56px" Text="取消" TabIndex="7" OnClick="btnCancel_Click" />
</td>
</tr>
</table>
</form>
</body>
</html>
