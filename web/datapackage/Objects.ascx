<%@ Control Language="C#" AutoEventWireup="false" Inherits="RenmeDor.UnidataObjectsEditor" %>
<asp:TextBox ID="txtKey" runat="server" />
<asp:Button ID="btnFind" runat="server" Text="Find" />
<asp:Literal ID="Found" runat="server" />
