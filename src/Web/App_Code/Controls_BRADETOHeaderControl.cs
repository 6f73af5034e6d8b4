/// <summary>
/// Empty user control class with no members beyond what System.Web.UI.UserControl provides.
/// </summary>
public class Controls_BRADETOHeaderControl : System.Web.UI.UserControl { }
