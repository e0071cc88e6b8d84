<%@ Page Language="C#" AutoEventWireup="true" CodeFile="System_mnt_03.aspx.cs" Inherits="Modules_System_mnt_System_mnt_03" %>
<!DOCTYPE html>
<html>
<head><title><%= Ap_ProgramId %></title></head>
<body>
<div id="System_mnt_03" runat="server"></div>
<div id="qryPGM_PARENT" runat="server"></div>
<div id="divPGM_PARENT" runat="server"></div>
<div id="divPGM_OPEN" runat="server"></div>
<div id="divPGM_ENABLED" runat="server"></div>
<div id="divPGM_TESTING" runat="server"></div>
<div id="divPGM_INMENU" runat="server"></div>
</body>
</html>
