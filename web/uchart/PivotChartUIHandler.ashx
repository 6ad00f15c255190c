<%@ WebHandler Language="C#" Class="PivotChartUIHandler" %>
