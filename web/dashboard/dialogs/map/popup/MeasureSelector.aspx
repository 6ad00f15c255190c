<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.MeasureSelectorPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Measures</title></head>
<body>
    <form id="form1" runat="server">
        <asp:ListBox ID="Measures" runat="server" EnableViewState="false" />
    </form>
</body>
</html>
