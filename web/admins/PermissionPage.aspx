<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.ObjectPermissionPage" %>
<%@ Register TagPrefix="rd" Namespace="RenmeDor.WebUI" Assembly="RenmeDor" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Permissions</title></head>
<body>
    <form id="form1" runat="server">
        <rd:PermissionConfig ID="Permissions" runat="server" />
        <asp:TextBox ID="MemberId" runat="server" />
        <asp:TextBox ID="MemberName" runat="server" />
        <asp:DropDownList ID="MemberType" runat="server">
            <asp:ListItem>User</asp:ListItem>
            <asp:ListItem>Group</asp:ListItem>
            <asp:ListItem>Role</asp:ListItem>
        </asp:DropDownList>
        <asp:Button ID="AddButton" runat="server" Text="Add" OnClick="AddClick" />
        <asp:Button ID="SaveButton" runat="server" Text="Save" OnClick="SaveClick" />
    </form>
</body>
</html>
