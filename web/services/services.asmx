<%@ WebService Language="C#" Class="RenmeDor.Services" %>
