<%@ WebService Language="C#" Class="RenmeDor.Administration" %>
