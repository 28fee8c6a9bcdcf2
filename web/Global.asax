<%@ Application Language="C#" Inherits="PrideNex.Web.Jobs" %>
