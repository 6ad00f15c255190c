<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.UnidataPackagePage" %>
<%@ Register TagPrefix="ud" TagName="Objects" Src="Objects.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Data package</title></head>
<body>
    <form runat="server">
        <p><asp:Literal ID="State" runat="server" /></p>
        <asp:TextBox ID="txtName" runat="server" />
        <asp:Button ID="btnCheck" runat="server" Text="Check" />
        <asp:Literal ID="NameCheck" runat="server" />
        <ud:Objects ID="Objects" runat="server" />
        <asp:Button ID="btnNext" runat="server" Text="Next" />
    </form>
</body>
</html>
