<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.SchemaTreePage" %>
<%@ Register TagPrefix="ig" Namespace="Infragistics.WebUI.UltraWebNavigator" Assembly="RenmeDor" %>
<%@ Register TagPrefix="ui" Namespace="UIControls.WebTree" Assembly="UIControls" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Schema</title></head>
<body>
    <form id="form1" runat="server">
        <ig:UltraWebTree ID="Tree" runat="server" />
        <asp:TextBox ID="NodeTag" runat="server" />
        <asp:DropDownList ID="Criterion" runat="server" />
        <asp:TextBox ID="First" runat="server" />
        <asp:TextBox ID="Second" runat="server" />
        <asp:Button ID="SetButton" runat="server" Text="Set" OnClick="SetCriterion" />
        <asp:Button ID="RemoveButton" runat="server" Text="Remove" OnClick="RemoveCriterion" />
        <asp:Button ID="ReleaseButton" runat="server" Text="Release" OnClick="ReleaseCriteria" />
        <ui:WebTree ID="Criteria" runat="server" />
    </form>
</body>
</html>
