<%@ WebHandler Language="C#" Class="TemplateHandler" %>
