<%@ Control Language="C#" Inherits="Controls_BRADETOHeaderControl" %>
<h1>BRADETO Titan Server</h1>
<h2><%= Page.Title %></h2>
