<%@ Page Language="C#" AutoEventWireup="true" Inherits="RenmeDor.RequestProcessor" %>
<html>
<body>
    <form id="Form1" runat="server">
    </form>
</body>
</html>
