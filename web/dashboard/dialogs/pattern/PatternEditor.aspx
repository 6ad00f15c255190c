<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.PatternEditorDialog" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Save pattern</title></head>
<body>
    <form id="form1" runat="server">
        <asp:DropDownList ID="DisplayFolders" runat="server" />
        <asp:CheckBox ID="SharedButton" runat="server" Text="Shared" />
    </form>
</body>
</html>
