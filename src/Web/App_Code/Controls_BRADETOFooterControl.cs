/// <summary>
/// Empty user control class; all its behaviour comes from System.Web.UI.UserControl.
/// </summary>
public class Controls_BRADETOFooterControl : System.Web.UI.UserControl { }
