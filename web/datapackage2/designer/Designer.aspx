<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.DataPackageDesignerPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Data package</title></head>
<body>
    <form runat="server">
        <h1><asp:Literal ID="PackageName" runat="server" /></h1>
        <p><asp:Literal ID="Columns" runat="server" /></p>
        <asp:Button ID="btnClose" runat="server" Text="Close" />
    </form>
</body>
</html>
