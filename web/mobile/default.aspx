<%@ Page Language="C#" Inherits="MobileBasePage" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>RenmeDor</title>
</head>
<body>
    <h1><%= Translate("_welcome") %></h1>
</body>
</html>
