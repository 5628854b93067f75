<%@ Page Language="C#" Inherits="Episerver.Marketing.Connector.Pardot.Views.Admin.Settings" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Pardot Connector</title></head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
