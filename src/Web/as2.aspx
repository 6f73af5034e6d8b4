<%@ Page Language="C#" Src="as2.aspx.cs" Inherits="As2InboundPage" Title="AS2" ValidateRequest="false" %>
<%@ Register TagPrefix="titan" TagName="StyleSheetJs" Src="~/StyleSheetJs.ascx" %>
<%@ Register TagPrefix="titan" TagName="Header" Src="~/Controls/BRADETOHeaderControl.ascx" %>
<%@ Register TagPrefix="titan" TagName="Footer" Src="~/Controls/BRADETOFooterControl.ascx" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><titan:StyleSheetJs ID="StyleSheet1" runat="server" /></head>
<body>
<form id="form1" runat="server">
<titan:Header ID="Header1" runat="server" />
<p><asp:Localize ID="Success" runat="server" Text="This is the AS2 address of this server." /></p>
<p><asp:Localize ID="Localize1" runat="server" Text="Trading partners POST their AS2 messages here." /></p>
<p><asp:Localize ID="Localize2" runat="server" Text="Below is this server's AS2 certificate." /></p>
<p><asp:Localize ID="Localize3" runat="server" Text="Partners encrypt their messages to it." /></p>
<div id="AS2Cert" runat="server" class="cert"></div>
<titan:Footer ID="footer1" runat="server" />
</form>
</body>
</html>
