using System;
using BRADETO.Titan.Interop;

// Base of this web interface's pages: gives them the Titan server and its log.
public abstract class BRADETOPage : System.Web.UI.Page
{
    protected IServer BRADETOServer
    {
        // Each read builds a new TitanServer, so nothing is cached between reads.
        get { return new TitanServer(); }
    } // BRADETOServer

    protected void LogException(Exception ex)
    {
        BRADETOServer.LogException(ex.GetType().Name + ": " + ex.Message);
    } // LogException

    protected abstract bool RequiresLogon();
} // BRADETOPage
