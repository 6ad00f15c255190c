<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.CompaniesPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Companies</title></head>
<body>
    <form id="form1" runat="server">
        <asp:Label ID="Current" runat="server" />
        <asp:ListBox ID="Companies" runat="server" />
        <asp:Button ID="OpenButton" runat="server" Text="Open" OnClick="OpenClick" />
        <asp:Button ID="NextButton" runat="server" Text="Next" OnClick="NextClick" />
        <asp:Button ID="BackButton" runat="server" Text="Back" OnClick="BackClick" />
    </form>
</body>
</html>
