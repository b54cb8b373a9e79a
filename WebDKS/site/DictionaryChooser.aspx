<%@ Page Language="C#" Inherits="WebDKS.DictionaryChooser" AutoEventWireup="false" %>
<html>
<head><title>Свод-WEB</title></head>
<body></body>
</html>
