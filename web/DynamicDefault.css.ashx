<%@ WebHandler Language="C#" Class="DynamicDefaultCSS" %>
