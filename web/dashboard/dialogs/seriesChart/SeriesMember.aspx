<%@ Page Language="C#" AutoEventWireup="false" EnableEventValidation="false" Inherits="RenmeDor.SeriesMemberDialog" %>
<%-- Mono checks each radio button against what its group posted, even a group left unchecked, and refuses such a postback: this page does without event validation. --%>
<%@ Register TagPrefix="igtab" Namespace="Infragistics.WebUI.UltraWebTab" Assembly="RenmeDor" %>
<%@ Register TagPrefix="uc" TagName="General" Src="SeriesChartGeneralTab.ascx" %>
<%@ Register TagPrefix="uc" TagName="CubeObjects" Src="CubeObjectsTab.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Series member</title></head>
<body>
    <form id="form1" runat="server">
        <igtab:UltraWebTab ID="Tabs" runat="server">
            <igtab:Tab runat="server" Text="General"><uc:General ID="General" runat="server" /></igtab:Tab>
            <igtab:Tab runat="server" Text="Cube"><uc:CubeObjects ID="CubeObjects" runat="server" /></igtab:Tab>
        </igtab:UltraWebTab>
        <asp:Button ID="btnOk" runat="server" Text="OK" OnClick="OkClick" />
    </form>
</body>
</html>
