/*
 * An ASP.NET page that acts as an AS2 inbound endpoint. A GET request shows the server's AS2
 * certificate text as HTML, and a POST request runs the receive flow. The POST flow reads the
 * message with the As2receiver component and logs on as the sending partner named in AS2From. It
 * then checks AS2To against the server's AS2PartnerId, loads the server PFX certificate, parses
 * the message and writes the EDI payload into the partner's inbound folder. Any failure sets
 * ProcessingError on the receiver and puts the exception text into the MDN, which the finally
 * block builds and sends whatever the outcome.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Profile;
using BRADETO.Titan.Interop;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

/// <summary>
/// Session access is declared through IRequiresSessionState, and the page's fields hold per-request
/// state that ProcessAS2Request fills in step by step.
/// </summary>
public class As2InboundPage : BRADETOPage, System.Web.SessionState.IRequiresSessionState
{
    /// <summary>
    /// Typed view of the context profile. The cast throws if the profile is not a DefaultProfile.
    /// </summary>
    protected new DefaultProfile Profile
    {
        get { return (DefaultProfile)this.Context.Profile; }
    } // Profile

    /// <summary>
    /// Typed view of the application instance, cast to the site's global_asax class.
    /// </summary>
    protected new ASP.global_asax ApplicationInstance
    {
        get { return (ASP.global_asax)this.Context.ApplicationInstance; }
    } // ApplicationInstance

    #region SR Log status

    /// <summary>
    /// Severity codes passed as the first argument of SRLogMsg. This page only uses SUCCESS, ERROR
    /// and DEBUG.
    /// </summary>
    private const int SR_LOG_STATUS_FATAL = 0;
    private const int SR_LOG_STATUS_ERROR = 1;
    private const int SR_LOG_STATUS_WARNING = 2;
    private const int SR_LOG_STATUS_SUCCESS = 3;
    private const int SR_LOG_STATUS_INFO = 4;
    private const int SR_LOG_STATUS_DEBUG = 5;

    #endregion

    protected HtmlHead Head1;
    protected StyleSheetJs StyleSheet1;
    protected Controls_BRADETOHeaderControl Header1;
    protected Localize Success;
    protected Localize Localize1;
    protected Localize Localize2;
    protected Localize Localize3;
    protected HtmlGenericControl AS2Cert;
    protected HtmlForm form1;
    protected Controls_BRADETOFooterControl footer1;

    /// <summary>
    /// Set from the AS2GetPartnerCertificate result and used as the PFX file path for the server
    /// certificate.
    /// </summary>
    string m_strServerCertificatePathAndName = "";
    string m_strPartnerCertificatePathAndName = "";
    /// <summary>
    /// Session ID returned by Logon for the sending partner. Every later m_fs call in the POST flow
    /// passes it.
    /// </summary>
    string m_strAS2Session = "";

    nsoftware.InEDI.As2receiver m_as2;
    IServer m_pServer;
    BRADETO.Titan.Interop.FileSystem m_fs;

    /// <summary>
    /// Returning false lets the base page serve requests without a logon. The POST flow does its
    /// own Logon with the partner's AS2From.
    /// </summary>
    protected override bool RequiresLogon()
    {
        return false;
    } // RequiresLogon

    /// <summary>
    /// Exceptions that reach here are logged through base.LogException and not rethrown, so the
    /// page still renders.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            // The comparison is ordinal and case-sensitive, so only the exact method "POST" takes
            // the AS2 branch.
            if (Request.HttpMethod.Equals("POST", StringComparison.Ordinal))
            {
                ///////////////////////////////////////////////////////
                // We got a POST request for AS2 - from the internet
                ///////////////////////////////////////////////////////
                ProcessAS2Request(sender, e);
            }
            else
            {
                ///////////////////////////////////////////////////////
                // Not a POST request, just display the server certificate
                ///////////////////////////////////////////////////////
                m_pServer = base.BRADETOServer;
                m_fs = (FileSystem)m_pServer.CreateFileSystem();
                string strServerCert = m_pServer.GetAS2ServerCertificate();
                // CRLF is replaced before bare LF, so "A\r\nB" becomes "A<BR>B" and not
                // "A\r<BR>B".
                strServerCert = strServerCert.Replace("\r\n", "<BR>");
                AS2Cert.InnerHtml = strServerCert.Replace("\n", "<BR>");
            }
        }
        catch (System.Exception ex)
        {
            base.LogException(ex);
        }
    } // Page_Load

    protected void ProcessAS2Request(object sender, EventArgs e)
    {
        string strExceptionMessage = "";
        string strDBPartnerId;

        // Where to write inbound EDI data
        string strInboundFolder = "";

        m_pServer = base.BRADETOServer;
        m_fs = (FileSystem)m_pServer.CreateFileSystem();
        m_as2 = new nsoftware.InEDI.As2receiver();
        try
        {
            // A forwarded-for header is preferred, with a fallback to UserHostAddress. The value
            // is used for logging and is passed to Logon.
            string strIPAddress = System.Web.HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];

            if (string.IsNullOrEmpty(strIPAddress))
            {
                strIPAddress = System.Web.HttpContext.Current.Request.UserHostAddress;
            }

            m_pServer.SRLogMsg( SR_LOG_STATUS_SUCCESS, "AS2: Received AS2 Message from IP Address [" + strIPAddress + "]...");
            // ReadRequest must run first, because the AS2From and AS2To values read below come
            // from the request it loads.
            m_as2.ReadRequest();

            ////////////////////////////////////////////////
            // Create AS2-Session for our partner
            ////////////////////////////////////////////////
            m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: AS2-From: [" + m_as2.AS2From + "]");
            m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: AS2-To: [" + m_as2.AS2To + "]");

            // Logs on with the partner's AS2From as the user name and an empty password. On
            // ERR_NONE the result holds the session ID; any other code throws.
            IServerAPIResult result = m_fs.Logon(m_as2.AS2From, "", strIPAddress, "AS2");
            switch ((EResult)result.ErrorCode)
            {
                case EResult.ERR_NONE:
                    m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Partner [" + m_as2.AS2From + "] located in the system.");
                    m_strAS2Session = result.Result as string;
                    m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: AS2-Session created. Session ID: [" + m_strAS2Session + "]");
                    break;

                case EResult.ERR_FEATURE_OFF:
                    m_pServer.LogException("AS2: AS2 Module not activated on this server!");
                    throw new System.Exception("AS2: AS2 Module not activated on this server!");

                default:
                    m_pServer.LogException("AS2: Authentication failed for request sent from partner: " + m_as2.AS2From);
                    throw new System.Exception("AS2: Authentication failed for request sent from partner: " + m_as2.AS2From);
            } // switch

            m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Checking AS2-To and AS2-From headers...");

            // AS2PartnerId is this server's own AS2 identifier. The string.Equals check below is
            // exact, so "ACME" and "acme" do not match.
            result = m_fs.ServerGetParam(m_strAS2Session, "AS2PartnerId");
            if (result.ErrorCode != 0)
            {
                m_pServer.LogException("AS2: Unable to retrieve AS2PartnerId from Server Params.");
                throw new System.Exception("AS2: Unable to retrieve AS2PartnerId from Server Params.");
            }
            strDBPartnerId = (string)result.Result;

            if (!m_as2.AS2To.Equals(strDBPartnerId))
            {
                m_pServer.LogException("AS2: The AS2 message is meant for " + m_as2.AS2To + " not for us. [" + strDBPartnerId + "]");
                throw new System.Exception("The AS2 message is meant for " + m_as2.AS2To + " not for us. [" + strDBPartnerId + "]");
            }

            m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Message is addressed to us: [" + m_as2.AS2To + "]");

            // This is a user parameter, so the folder depends on which partner the Logon session
            // belongs to.
            result = m_fs.UserGetParam(m_strAS2Session, "AS2InboundFolder");
            if (result.ErrorCode != 0)
            {
                m_pServer.LogException("AS2: Unable to retrieve AS2InboundFolder from User Params.");
                throw new System.Exception("AS2: Unable to retrieve AS2InboundFolder from User Params.");
            }
            strInboundFolder = result.Result.ToString();

            m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Inbound EDI data will be written to Folder: " + strInboundFolder);
            m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Verifying certificate for the Server: [" + m_as2.AS2To + "]");

            // The returned string is kept as the server certificate's file path. Only the error
            // code is checked, not whether the file exists.
            result = m_fs.AS2GetPartnerCertificate(m_strAS2Session, 1);
            if (result.ErrorCode != 0)
            {
                m_pServer.LogException("AS2: Unable to verify Server certificate. Aborting...");
                throw new System.Exception("AS2: Unable to verify Server certificate. Aborting...");
            }
            m_strServerCertificatePathAndName = result.Result.ToString();

            m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Successfully verified certificate location for the Server: [" + m_as2.AS2To + "]");
            m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Certificate location: " + m_strServerCertificatePathAndName);
            m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Loading Server Certificate: [" + m_as2.AS2To + "]");

            result = m_fs.ServerGetParam(m_strAS2Session, "AS2PartnerTimeStamp");
            if (result.ErrorCode != 0)
            {
                m_pServer.LogException("AS2: Unable to retrieve SSLCert from Server Params.");
                throw new System.Exception("AS2: Unable to retrieve SSLCert from Server Params.");
            }
            // The value of the AS2PartnerTimeStamp server parameter is passed as the PFX store
            // password in the Certificate constructor below.
            string sServerCertPin = (string)result.Result;

            try
            {
                m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Loading certificate from: " + m_strServerCertificatePathAndName);
                m_as2.Certificate = new nsoftware.InEDI.Certificate(nsoftware.InEDI.CertStoreTypes.cstPFXFile, m_strServerCertificatePathAndName, sServerCertPin, "cn=");
                m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Loaded Server Certificate: ");
                m_pServer.SRLogMsg(SR_LOG_STATUS_DEBUG, "AS2: Loaded Server Certificate: " + m_as2.Certificate.Encoded);
            }
            catch (System.Exception e1)
            {
                // The rethrown exception reaches the outer catch, which replaces
                // strExceptionMessage with "AS2: Failed to load Server Certificate.". So the MDN
                // carries that generic text, and e1.Message appears only in the log.
                m_as2.Config("ProcessingError=true");
                strExceptionMessage = e1.Message;
                m_pServer.SRLogMsg(SR_LOG_STATUS_ERROR, "AS2: Failed to load Server Certificate: [" + e1.Message + "]");
                throw new System.Exception("AS2: Failed to load Server Certificate.");
            }

            m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Parsing Request: ");
            // The server certificate is assigned before parsing, so ParseRequest runs with it
            // loaded.
            m_as2.ParseRequest();
            m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Parsed Request, ScanResult = " + m_as2.ScanResult);

            // Only a ScanResult of 0 writes data. A nonzero result skips the write without setting
            // ProcessingError, so the MDN goes out with an empty error message.
            if (m_as2.ScanResult == 0)
            {
                m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Parsed Request, OK, let's write the data!");
                // The file name comes from the message's EDIData.Name. For example, folder "in"
                // and name "po.edi" give "in\po.edi" on Windows.
                string strInboundFilePath = System.IO.Path.Combine(strInboundFolder, m_as2.EDIData.Name);
                m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Writing data to: " + strInboundFilePath);

                // Opened for writing, with the expected size set to the payload's byte length.
                result = m_fs.OpenFileStream(m_strAS2Session, strInboundFilePath, (int)(ETitanFileOpenCaps.Write | ETitanFileOpenCaps.Version1), m_as2.EDIData.DataB.GetLongLength(0));
                if (result.ErrorCode == 0)
                {
                    BRADETOStream resultStream = result.Result as BRADETOStream;

                    if (resultStream != null)
                    {
                        resultStream.Seek(0, 0);
                        // result is overwritten with the Write result, so the check after the else
                        // block also catches write failures. If the stream cast gives null, result
                        // keeps the successful open code and nothing is written or thrown.
                        result = resultStream.Write(m_as2.EDIData.DataB, (ulong)m_as2.EDIData.DataB.GetLongLength(0));
                        resultStream.Close(1);
                    }
                }
                else
                {
                    // Records a specific last-error message on the server object. The check below
                    // still throws, using GetErrorMessage.
                    if (result.ErrorCode == (int)EResult.ERR_QUOTA_EXCEEDED)
                    {
                        m_pServer.SetLastError(result.ErrorCode, "Quota exceeded");
                    }
                    else if (result.ErrorCode == (int)EResult.ERR_OBJECT_CREATE)
                    {
                        m_pServer.SetLastError(result.ErrorCode, "Can't create file");
                    }
                    else
                    {
                        m_pServer.SetLastError(result.ErrorCode, m_pServer.GetErrorMessage(result.ErrorCode));
                    } // if
                } // if
                if (result.ErrorCode != 0)
                {
                    throw new System.Exception("AS2: Unable to write inbound EDI data: " + m_pServer.GetErrorMessage(result.ErrorCode));
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure above, including the rethrown certificate error, marks the receipt as a
            // processing error and keeps its message for the MDN.
            m_as2.Config("ProcessingError=true");
            strExceptionMessage = ex.Message;
        }
        finally
        {
            try
            {
                // An empty strExceptionMessage means success. Otherwise the message text goes into
                // the MDN receipt.
                m_as2.CreateMDNReceipt("", "", strExceptionMessage);
                m_as2.AckRequest();
                // A non-empty Receipt-Delivery-Option asks for the MDN to be delivered separately.
                // The HTTP response is closed first so the sender is not kept waiting on it.
                if (m_as2.ReceiptDeliveryOption != "")
                {
                    Response.Close();
                }
                m_as2.SendResponse();
            }
            catch (Exception ex)
            {
                // If building or sending the receipt fails, the sender gets HTTP 400 with the
                // exception message as the body.
                Response.StatusCode = 400;
                Response.Write("Error: " + ex.Message);
                Response.Flush();
                Response.Close();
            }
        }
        // Logged after the finally block runs, whether or not the message was accepted.
        m_pServer.SRLogMsg(SR_LOG_STATUS_SUCCESS, "AS2: Request Processed, returning!");
    } // ProcessAS2Request
} // As2InboundPage
