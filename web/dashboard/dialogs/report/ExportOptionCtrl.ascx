<%@ Control Language="C#" AutoEventWireup="true" ClassName="ExportOptionCtrl" Inherits="ASP.dashboard_dialogs_report_exportoptionctrl_ascx" %>
<table class="exportoptions" cellspacing="4" cellpadding="2">
    <tr id="rowSheets" runat="server">
        <td colspan="2"><asp:CheckBox ID="chkCurrentSheet" runat="server" Text="Export the current sheet only" /></td>
    </tr>
    <tr id="rowExpandAll" runat="server">
        <td colspan="2"><asp:CheckBox ID="chkExpandAll" runat="server" Text="Expand all rows and columns" /></td>
    </tr>
    <tr>
        <td>PDF layout</td>
        <td>
            <asp:DropDownList ID="ddlLayout" runat="server">
                <asp:ListItem Value="-1" Text="Fit the report" />
                <asp:ListItem Value="0" Text="Portrait" />
                <asp:ListItem Value="1" Text="Landscape" />
            </asp:DropDownList>
        </td>
    </tr>
    <tr>
        <td>PDF paper</td>
        <td>
            <asp:DropDownList ID="ddlPaper" runat="server">
                <asp:ListItem Value="a4" Text="A4" />
                <asp:ListItem Value="letter" Text="Letter" />
                <asp:ListItem Value="legal" Text="Legal" />
            </asp:DropDownList>
        </td>
    </tr>
</table>
