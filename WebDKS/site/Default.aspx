<%@ Page Language="C#" Inherits="WebDKS._default" %>
<html>
<head><title>Свод-WEB</title><meta http-equiv="refresh" content="0;url=login.aspx" /></head>
<body><a href="login.aspx">Вход в систему</a></body>
</html>
