<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.SystemError" %>
<!DOCTYPE html>
<html>
<head><title>System error</title></head>
<body>
    <h1>System error</h1>
    <asp:Literal ID="Message" runat="server" Mode="Encode" />
</body>
</html>
