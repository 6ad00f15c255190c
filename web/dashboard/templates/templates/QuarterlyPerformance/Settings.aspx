<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="dashboard_templates_templates_QuarterlyPerformance_Settings.aspx.cs" Inherits="dashboard_templates_templates_QuarterlyPerformance_Settings" %>
<%@ Register Assembly="UIControls" Namespace="UIControls" TagPrefix="cc1" %>

<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title></title>
    <link href="../../../../default2018.css" rel="stylesheet" type="text/css" />
</head>
<body onload="return window_onload()">
    <form id="form1" runat="server" style="margin: 0; height: 100%">
        <div>
            <table cellspacing="4" cellpadding="2" border="0">
                <tr>
                    <td>
                        <asp:Label ID="Label1" runat="server" Text="Measure"></asp:Label>
                    </td>
                </tr>
                <tr>
                    <td>
                        <asp:DropDownList ID="ddlMeasure" runat="server"></asp:DropDownList>
                    </td>
                </tr>
                <tr>
                    <td>
                        <asp:Label ID="Label2" runat="server" Text="Target"></asp:Label>
                    </td>
                </tr>
                <tr>
                    <td>
                        <asp:DropDownList ID="ddlTarget" runat="server">
                            <asp:ListItem Text="Same" Value="1"></asp:ListItem>
                            <asp:ListItem Text="10%" Value="1.1"></asp:ListItem>
                            <asp:ListItem Text="20%" Value="1.2"></asp:ListItem>
                            <asp:ListItem Text="30%" Value="1.3"></asp:ListItem>
                            <asp:ListItem Text="50%" Value="1.5"></asp:ListItem>
                            <asp:ListItem Text="200%" Value="2"></asp:ListItem>
                            <asp:ListItem Text="300%" Value="3"></asp:ListItem>
                        </asp:DropDownList>
                    </td>
                </tr>
                <tr>
                    <td>
                        <asp:Label ID="lblRelatedTo" runat="server" Text="Attribute"></asp:Label>
                    </td>
                </tr>
                <tr>
                    <td>
                        <asp:DropDownList ID="ddlAttribute" runat="server"></asp:DropDownList>
                    </td>
                </tr>
                <tr>
                    <td>
                        <asp:Label ID="lblTime" runat="server" Text="Time Hierarchy"></asp:Label>
                    </td>
                </tr>
                <tr>
                    <td>
                        <asp:DropDownList ID="ddlTime" runat="server"></asp:DropDownList>
                    </td>
                </tr>
            </table>
            <table>
                <tr>
                    <td class="navigatorCell">
                        <input id="btnCreate" type="button" value="Create" runat="server" />
                        &nbsp;
                        <input id="btnBack" type="button" value="Back" runat="server" />
                        &nbsp;&nbsp;
                        <input id="btnCancel" type="button" value="Cancel" runat="server" />
                    </td>
                </tr>
            </table>
        </div>
        <cc1:LanguageProcessor2 ID="Language" runat="server">
        </cc1:LanguageProcessor2>
        <asp:Label ID="lblDialogCaption" runat="server" Text="Quarterly Performance Report" Visible="False"></asp:Label>
    </form>
</body>
</html>
