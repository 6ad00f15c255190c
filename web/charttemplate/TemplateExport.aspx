<%@ Page Language="C#" AutoEventWireup="true" Inherits="RenmeDor.ChartTemplateExportPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Export Chart Template</title></head>
<body>
    <form id="form1" runat="server">
        <asp:Button ID="btnBack" runat="server" Text="Back" OnClick="btnBack_Click" />
    </form>
</body>
</html>
