<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.PatternExportDialog" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Export patterns</title></head>
<body>
    <form id="form1" runat="server">
        <asp:Button ID="CloseButton" runat="server" Text="Close" OnClick="CloseClick" />
    </form>
</body>
</html>
