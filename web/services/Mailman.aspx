<%@ Page Language="C#" AutoEventWireup="false" EnableViewState="false" Inherits="RenmeDor.Mailman" %>
