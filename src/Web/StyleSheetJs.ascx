<%@ Control Language="C#" Inherits="StyleSheetJs" %>
<style type="text/css">.cert { font-family: monospace; }</style>
