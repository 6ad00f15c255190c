<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.DataPackageBatchPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Data packages</title></head>
<body>
    <p><asp:Literal ID="Packages" runat="server" /></p>
</body>
</html>
