<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.MeasuresDialog" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Measures</title></head>
<body>
    <form id="form1" runat="server">
        <asp:Label ID="DimensionLabel" runat="server" />
        <asp:CheckBoxList ID="MeasureBox" runat="server" />
        <asp:Button ID="btnOk" runat="server" Text="OK" OnClick="OkClick" />
    </form>
</body>
</html>
