<%@ WebService Language="C#" Class="AnalyzerMobileWS" %>
