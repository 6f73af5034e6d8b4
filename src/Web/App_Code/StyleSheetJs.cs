/// <summary>
/// Empty user control class; everything it does is inherited from System.Web.UI.UserControl.
/// </summary>
public class StyleSheetJs : System.Web.UI.UserControl { }
