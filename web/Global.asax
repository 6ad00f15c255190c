<%@ Application Language="C#" Inherits="RenmeDor.Global" %>
