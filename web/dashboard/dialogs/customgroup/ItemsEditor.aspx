<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.ItemsEditorPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Groups</title></head>
<body>
    <form id="form1" runat="server">
        <asp:ListBox ID="Items" runat="server" />
        <asp:Button ID="EditButton" runat="server" Text="Edit" OnClick="EditClick" />
        <asp:Button ID="CopyButton" runat="server" Text="Copy" OnClick="CopyClick" />
        <asp:Button ID="NewButton" runat="server" Text="New" OnClick="NewClick" />
    </form>
</body>
</html>
