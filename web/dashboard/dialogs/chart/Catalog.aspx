<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="dashboard_dialogs_chart_Catalog.aspx.cs" Inherits="dashboard_dialogs_chart_Catalog" %>
<%@ Register Assembly="UIControls" Namespace="UIControls" TagPrefix="UI" %>

<!DOCTYPE html>

<html xmlns="http://www.w3.org/1999/xhtml">
<head id="head" runat="server">
    <title></title>
    <link href="../../../default2018.css" rel="stylesheet" type="text/css" />
    <style type="text/css">
        html, body, .boundary {
            height: 100%;
        }

        body {
            overflow: hidden;
        }

        .hImgLbl {
            background-repeat: no-repeat;
            font-size: 18px;
            background-position: BOTTOM;
        }
    </style>
</head>
<body onload="return window_onload()">
    <form id="form1" runat="server">
        <div class="boundary">
            <table style="width: 100%; margin-bottom: 1em">
                <tr>
                    <td>
                        <input id="txtSearch" runat="server" style="width: 30%" autocomplete="off" /></td>
                </tr>
            </table>
            <table id="main" border="0" cellpadding="0" cellspacing="0" style="width: 100%">
                <tr>
                    <td id="categories" width="120px" style="vertical-align: top; background-color: #eaeaea"></td>
                    <td rowspan="2" style="vertical-align: top;">
                        <div id="templates" style="height: 500px; overflow-x: hidden; overflow-y: auto">
                        </div>
                    </td>
                    <!--<td rowspan="3" style="width: 25%">-->
                    <td rowspan="3">
                        <!--
                        <table style="display: none">
                            <tr>
                                <td style="width: 48px">
                                    <img id="icon" width="48" height="48" style="display: none" /></td>
                                <td style="width: 99%; vertical-align: top"><span id="caption" style="font-size: 10pt; font-weight: bold"></span></td>
                            </tr>
                            <tr>
                                <td colspan="2" style="height: 300px; width: 100%; vertical-align: top"><span id="desc"></span></td>
                            </tr>
                        </table>
                        -->
                    </td>
                </tr>
                <tr>
                    <td>
                        <div style="height: 15px"></div>
                    </td>
                </tr>
                <tr runat="server" id="rowOptions">
                    <td colspan="3">
                        <table cellspacing="4" cellpadding="2" border="0">
                            <tr>
                                <td>
                                    <asp:Label ID="Label2" runat="Server">Chart Position</asp:Label>
                                </td>
                                <td style="width: 300px">
                                    <asp:RadioButton ID="rdoBottom" runat="server" GroupName="position" Checked="True"/>
                                    <label for="rdoBottom"><span class="hImgLbl" style="background-image: url(../../../images/type2.svg)">&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;</span></label>
                                    <asp:RadioButton ID="rdoTop" runat="server" GroupName="position" />
                                    <label for="rdoTop"><span class="hImgLbl" style="background-image: url(../../../images/type1.svg)">&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;</span></label>
                                    <asp:RadioButton ID="rdoLeft" runat="server" GroupName="position" />
                                    <label for="rdoLeft"><span class="hImgLbl" style="background-image: url(../../../images/type3.svg)">&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;</span></label>
                                    <asp:RadioButton ID="rdoRight" runat="server" GroupName="position" />
                                    <label for="rdoRight"><span class="hImgLbl" style="background-image: url(../../../images/type4.svg)">&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;</span></label>
                                </td>
                            </tr>
                            <tr>
                                <td>
                                    <asp:Label ID="Label3" runat="Server" Text="Sheet" />
                                </td>
                                <td>
                                    <asp:DropDownList ID="ddlSheets" runat="server" />
                                </td>
                            </tr>
                        </table>
                    </td>
                </tr>
            </table>
            <table>
                <tr>
                    <td class="navigatorCell">
                        <asp:Button ID="btnNext" runat="server" type="button" value="Select" />
                        &nbsp;&nbsp;
                    <asp:Button ID="btnCancel" runat="server" type="button" value="Cancel" />
                    </td>
                </tr>
            </table>
        </div>
        <UI:LanguageProcessor2 ID="Language" runat="server">
        </UI:LanguageProcessor2>
        <asp:Label ID="lblCaptionCreate" runat="server" Text="Create New Chart" Visible="False" />
        <asp:Label ID="lblCaptionChoose" runat="server" Text="Choose Chart" Visible="False" />
        <asp:Label ID="lblSearch" runat="server" Text="Search..." Visible="False" />
        <asp:Label ID="lblNewSheet" runat="server" Text="New Sheet" Visible="False" />
        <asp:Label ID="lblAllCharts" runat="server" Text="All Charts" Height="0px" />
        <asp:HiddenField ID="PostBackData" runat="server" />
    </form>
</body>
</html>
