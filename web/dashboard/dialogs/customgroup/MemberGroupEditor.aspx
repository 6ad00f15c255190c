<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.MemberGroupEditorPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Group</title></head>
<body>
    <form id="form1" runat="server">
        <asp:Label ID="ErrorMessage" runat="server" CssClass="error" Visible="false" />
        <asp:Label ID="DimensionLabel" runat="server" />
        <asp:DropDownList ID="Attributes" runat="server" />
        <asp:TextBox ID="NameField" runat="server" />
        <asp:TextBox ID="CaptionField" runat="server" />
        <asp:CheckBox ID="VisibleBox" runat="server" Checked="true" />
        <asp:DropDownList ID="ddlAggregation" runat="server" />
        <asp:CheckBoxList ID="Members" runat="server" />
        <asp:Button ID="EvaluateButton" runat="server" Text="Evaluate" OnClick="EvaluateClick" />
        <table id="MemberListTable" runat="server" style="display:none">
            <tr><td><asp:Label ID="CountLabel" runat="server" /></td></tr>
            <tr><td><asp:ListBox ID="MemberList" runat="server" /></td></tr>
        </table>
        <asp:Button ID="btnOk" runat="server" Text="OK" OnClick="OkClick" />
        <asp:Button ID="CancelButton" runat="server" Text="Cancel" OnClick="CancelClick" />
    </form>
</body>
</html>
