<%@ Page Language="C#" AutoEventWireup="true" Src="System_mnt_13.aspx.cs" Inherits="Modules_System_mnt_System_mnt_13" %>
<!DOCTYPE html>
<html>
<head><title><%= Ap_ProgramId %></title></head>
<body>
<div id="System_mnt_13" runat="server"></div>
<input type="text" id="txtUB_USERID" runat="server" />
<input type="text" id="txtUB_NAME" runat="server" />
<input type="text" id="txtUPF_DOCTORID" runat="server" />
<div id="divUPF_TITLE" runat="server"></div>
<input type="text" id="txtUB_STARTDATE" runat="server" />
<input type="text" id="txtUB_ENDDATE" runat="server" />
<div id="divUB_SYSTYPE" runat="server"></div>
<div id="divUB_ROLE" runat="server"></div>
<div id="divUB_GROUP" runat="server"></div>
<div id="divTEAM" runat="server"></div>
</body>
</html>
