<%@ Page Language="C#" AutoEventWireup="true" Inherits="RenmeDor.ChartTemplateEditorPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Chart Template</title></head>
<body>
    <form id="form1" runat="server">
        <table>
            <tr><td>Folder</td><td><asp:DropDownList ID="ddlFolders" runat="server" /> <asp:CheckBox ID="chkShared" runat="server" Text="Shared" /></td></tr>
            <tr><td>Period base</td><td><asp:DropDownList ID="ddlPeriodBase" runat="server" /></td></tr>
            <tr>
                <td>From</td>
                <td>
                    <asp:RadioButton ID="rdoFromFirst" runat="server" GroupName="from" Text="First" />
                    <asp:RadioButton ID="rdoFromLast" runat="server" GroupName="from" Text="Last" />
                    <asp:RadioButton ID="rdoFromLastCompleted" runat="server" GroupName="from" Text="Last completed" />
                    <asp:RadioButton ID="rdoFromLastIncomplete" runat="server" GroupName="from" Text="Last incomplete" />
                    <asp:DropDownList ID="ddlFrom" runat="server" />
                </td>
            </tr>
            <tr>
                <td>To</td>
                <td>
                    <asp:RadioButton ID="rdoToFirst" runat="server" GroupName="to" Text="First" />
                    <asp:RadioButton ID="rdoToLast" runat="server" GroupName="to" Text="Last" Checked="true" />
                    <asp:RadioButton ID="rdoToLastCompleted" runat="server" GroupName="to" Text="Last completed" />
                    <asp:RadioButton ID="rdoToLastIncomplete" runat="server" GroupName="to" Text="Last incomplete" />
                    <asp:DropDownList ID="ddlTo" runat="server" />
                </td>
            </tr>
        </table>
    </form>
</body>
</html>
