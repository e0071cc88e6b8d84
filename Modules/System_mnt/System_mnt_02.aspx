<%@ Page Language="C#" AutoEventWireup="true" CodeFile="System_mnt_02.aspx.cs" Inherits="Modules_System_mnt_System_mnt_02" %>
<!DOCTYPE html>
<html>
<head><title><%= Ap_ProgramId %></title></head>
<body>
<div id="System_mnt_02" runat="server"></div>
<div id="divINI_USED" runat="server"></div>
</body>
</html>
