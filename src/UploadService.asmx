<%@ WebService Language="C#" Class="NorveVia.UploadService" %>
