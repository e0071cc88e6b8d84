<%@ Page Language="C#" AutoEventWireup="true" CodeFile="System_mnt_05.aspx.cs" Inherits="Modules_System_mnt_System_mnt_05" %>
<!DOCTYPE html>
<html>
<head><title><%= Ap_ProgramId %></title></head>
<body>
<div id="System_mnt_05" runat="server"></div>
<div id="divUPF_TITLE" runat="server"></div>
<div id="divUB_SYSTYPE" runat="server"></div>
<div id="divUB_ROLE" runat="server"></div>
<div id="divUB_GROUP" runat="server"></div>
<div id="divTEAM" runat="server"></div>
</body>
</html>
