<%@ WebHandler Language="C#" Class="PrideNex.Web.ESBService" %>
