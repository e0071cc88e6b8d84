<%@ Page Language="C#" AutoEventWireup="true" Src="System_mnt_08.aspx.cs" Inherits="Modules_System_mnt_System_mnt_08" %>
<!DOCTYPE html>
<html>
<head><title><%= Ap_ProgramId %></title></head>
<body>
<div id="System_mnt_08" runat="server"></div>
</body>
</html>
