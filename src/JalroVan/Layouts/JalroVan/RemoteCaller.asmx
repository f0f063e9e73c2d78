<%@ WebService Language="C#" Class="WebServiceDefinitions.RemoteCaller, JalroVan" %>
