<%@ WebHandler Language="C#" Class="RenderCalendarGraph" %>
