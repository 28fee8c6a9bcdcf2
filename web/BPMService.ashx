<%@ WebHandler Language="C#" Class="PrideNex.Web.BPMService" %>
