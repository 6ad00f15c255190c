<%@ Control Language="C#" AutoEventWireup="false" Inherits="RenmeDor.CubeObjectsTab" %>
<asp:DropDownList ID="MeasureList" runat="server" />
<asp:DropDownList ID="DimensionList" runat="server" />
