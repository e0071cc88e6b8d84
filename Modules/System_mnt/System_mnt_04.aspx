<%@ Page Language="C#" AutoEventWireup="true" Src="System_mnt_04.aspx.cs" Inherits="Modules_System_mnt_System_mnt_04" %>
<!DOCTYPE html>
<html>
<head><title><%= Ap_ProgramId %></title></head>
<body>
<div id="System_mnt_04" runat="server"></div>
<div id="qryGRP_SYSTYPE" runat="server"></div>
<div id="qryGRP_TYPE" runat="server"></div>
<div id="divGRP_SYSTYPE" runat="server"></div>
<div id="divGRP_TYPE" runat="server"></div>
<div id="divGRP_BC" runat="server"></div>
<div id="divGRP_SC" runat="server"></div>
<div id="dialogSetAuthority" runat="server"></div>
</body>
</html>
