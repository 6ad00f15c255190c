<%@ Page Language="C#" AutoEventWireup="false" Inherits="RenmeDor.FolderEditorPage" %>
<%@ Register TagPrefix="uc" TagName="Properties" Src="FolderProperties.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Folder</title></head>
<body>
    <form id="form1" runat="server">
        <uc:Properties ID="Properties" runat="server" />
        <asp:Button ID="SaveButton" runat="server" Text="Save" OnClick="SaveClick" />
    </form>
</body>
</html>
