<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.DesignerPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Designer</title></head>
<body>
    <form id="form1" runat="server">
        <div class="datamenu">
            <asp:DropDownList ID="DataSources" runat="server" />
            <asp:DropDownList ID="Databases" runat="server" />
            <asp:DropDownList ID="Cubes" runat="server" />
            <asp:DropDownList ID="Perspectives" runat="server" />
        </div>
        <asp:Label ID="ErrorMessage" runat="server" CssClass="error" />
        <asp:HiddenField ID="ContainerId" runat="server" />
        <asp:HiddenField ID="OpenReportId" runat="server" />
        <asp:Literal ID="Dashboard" runat="server" EnableViewState="false" />
    </form>
</body>
</html>
