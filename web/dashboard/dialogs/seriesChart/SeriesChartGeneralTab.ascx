<%@ Control Language="C#" AutoEventWireup="false" Inherits="RenmeDor.SeriesChartTab" %>
<asp:TextBox ID="txtDisplayName" runat="server" />
<asp:TextBox ID="txtDimension" runat="server" /><input type="button" id="btnDimension" value="..." />
<asp:RadioButton ID="rdoMeasure" runat="server" GroupName="ValueType" />
<asp:TextBox ID="txtMeasure" runat="server" /><input type="button" id="btnMeasure" value="..." />
<asp:RadioButton ID="rdoKPI" runat="server" GroupName="ValueType" />
<asp:TextBox ID="txtKPI" runat="server" /><input type="button" id="btnKPI" value="..." />
<asp:RadioButton ID="rdoValue" runat="server" GroupName="KPIType" />
<asp:RadioButton ID="rdoGoal" runat="server" GroupName="KPIType" />
<asp:RadioButton ID="rdoMDX" runat="server" GroupName="ValueType" />
<asp:TextBox ID="txtMDX" runat="server" TextMode="MultiLine" />
<asp:RadioButton ID="rdoLarge" runat="server" GroupName="Size" />
<asp:RadioButton ID="rdoMedium" runat="server" GroupName="Size" />
<asp:RadioButton ID="rdoSmall" runat="server" GroupName="Size" />
