<%@ Control Language="C#" Inherits="Controls_BRADETOFooterControl" %>
<p>BRADETO Titan Server web interface</p>
