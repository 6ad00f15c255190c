<%@ WebService Language="C#" Class="RenmeDor.OEMServices.Analyzer2005" %>
