<%@ Page Language="C#" %>
<%@ Register TagPrefix="uc" TagName="SendEmail" Src="~/SendEmail.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>MailManager - Send Email</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <uc:SendEmail ID="SendEmail1" runat="server" />
    </form>
</body>
</html>
