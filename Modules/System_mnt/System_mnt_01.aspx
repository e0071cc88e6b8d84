<%@ Page Language="C#" AutoEventWireup="true" CodeFile="System_mnt_01.aspx.cs" Inherits="Modules_System_mnt_System_mnt_01" %>
<!DOCTYPE html>
<html>
<head><title><%= Ap_ProgramId %></title></head>
<body>
<div id="System_mnt_01" runat="server"></div>
</body>
</html>
