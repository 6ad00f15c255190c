<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="dashboard_templates_forms_Catalog.aspx.cs" Inherits="dashboard_templates_forms_Catalog" %>
<%@ Register Assembly="UIControls" Namespace="UIControls" TagPrefix="ui" %>

<!DOCTYPE html>

<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title></title>
    <link href="../../../default2018.css" rel="stylesheet" type="text/css" />
    <style type="text/css">
        html, body, .boundary {
            height: 100%;
        }

        body {
            overflow: hidden;
        }
    </style>
</head>
<body onload="return window_onload()">
    <form id="form1" runat="server">
        <div class="boundary">
            <table style="width: 100%; margin-bottom: 1em">
                <tr>
                    <td>
                        <input id="txtSearch" runat="server" style="width: 30%" autocomplete="off" />
                    </td>
                </tr>
            </table>
            <table id="main" border="0" cellpadding="0" cellspacing="0" style="width: 100%">
                <tr>
                    <td id="categories" width="120px" style="vertical-align: top; background-color: #eaeaea"></td>
                    <td rowspan="2" style="vertical-align: top;">
                        <div id="templates" style="height: 500px; overflow-x: hidden; overflow-y: auto">
                        </div>
                    </td>
                    <td rowspan="3" style="width: 25%">
                        <table>
                            <tr>
                                <td style="width: 48px">
                                    <img id="icon" width="48" height="48" style="display: none" /></td>
                                <td style="width: 99%; vertical-align: top"><span id="caption" style="font-size: 10pt; font-weight: bold"></span></td>
                            </tr>
                            <tr>
                                <td id="description" colspan="2" style="height: 450px; width: 100%; vertical-align: top"><span id="desc"></span></td>
                            </tr>
                        </table>
                    </td>
                </tr>
                <tr>
                    <td>
                        <div style="height: 15px"></div>
                    </td>
                </tr>
            </table>
            <asp:Label ID="lblDialogCaption" runat="server" Text="Report Templates" Visible="false"></asp:Label>
            <asp:Label ID="lblDialogCaption2" runat="server" Text="Business Insight" Visible="false"></asp:Label>
            <asp:Label ID="lblSearch" runat="server" Text="Search..." Visible="false"></asp:Label>
            <asp:Label ID="lblAllTemplates" runat="server" Text="All Templates"></asp:Label>
            <!--//e220825 - FS#4160-->
            <asp:Label ID="lblNoCube" runat="server" Text="Please add at least one cube to this report."></asp:Label>
            <table>
                <tr>
                    <td>
                        <asp:Label ID="lblOptions" runat="server" Text="Options"></asp:Label>
                    </td>
                </tr>
                <tr>
                    <td>
                        <asp:Label ID="lblCube" runat="server" Text="Cube"></asp:Label>
                        <asp:DropDownList ID="ddlCube" runat="server"></asp:DropDownList>
                    </td>
                </tr>
            </table>
            <table>
                <tr>
                    <td class="navigatorCell">
                        <input id="btnNext" type="button" value="Next" runat="server" />
                        &nbsp;&nbsp;
                    <input id="btnCancel" type="button" value="Cancel" runat="server" />
                    </td>
                </tr>
            </table>
        </div>
        <ui:LanguageProcessor2 ID="Language" runat="server">
        </ui:LanguageProcessor2>
    </form>
    <script>
        require.config({
            baseUrl: "../../../",
            paths: {
                "uifrwkjs": "uifrwkjs"
            }
        });
        require.onError = function (e) {  // 2021B55-FS4045-03
            console.log(e);
        };
    </script>
</body>
</html>
