<%@ Control Language="C#" AutoEventWireup="false" Inherits="RenmeDor.FolderPropertiesControl" %>
<asp:TextBox ID="FolderName" runat="server" />
<asp:TextBox ID="Description" runat="server" TextMode="MultiLine" />
