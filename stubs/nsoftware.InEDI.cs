// Replacement for /n software's IP*Works EDI component (nsoftware.InEDI), which no registry here
// serves: written from the calls in src/Web/as2.aspx.cs, with only the members that the page calls,
// on the framework's System.Web and System.Security. It neither signs MDNs nor checks signatures,
// compression or MICs, and CreateMDNReceipt does not use its headers argument.
using System;
using System.Net;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace nsoftware.InEDI
{
    public enum CertStoreTypes { cstPFXFile }

    public class Certificate
    {
        internal readonly X509Certificate2 X509;

        public Certificate(CertStoreTypes storeType, string store, string password, string subject)
        {
            // The store type and subject arguments are ignored here, so the PFX file's certificate
            // is loaded as is, unlike the library, which selects the certificate by subject from
            // the store.
            X509 = new X509Certificate2(store, password);
        }

        public string Encoded { get { return Convert.ToBase64String(X509.RawData); } }
    }

    public class EDIData
    {
        public string Name { get; set; }
        public byte[] DataB { get; set; }
    }

    public class As2receiver
    {
        string m_messageId, m_contentType, m_disposition, m_mdnType, m_mdn;
        byte[] m_body;
        bool m_processingError;

        public As2receiver() { ReceiptDeliveryOption = ""; ScanResult = -1; }

        public string AS2From { get; private set; }
        public string AS2To { get; private set; }
        public string ReceiptDeliveryOption { get; private set; }
        public Certificate Certificate { get; set; }
        public int ScanResult { get; private set; }
        public EDIData EDIData { get; private set; }

        public void ReadRequest()
        {
            HttpRequest request = HttpContext.Current.Request;
            AS2From = request.Headers["AS2-From"];
            AS2To = request.Headers["AS2-To"];
            m_messageId = request.Headers["Message-ID"];
            ReceiptDeliveryOption = request.Headers["Receipt-Delivery-Option"] ?? "";
            m_contentType = request.ContentType;
            m_disposition = "Content-Disposition: " + request.Headers["Content-Disposition"];
            m_body = request.BinaryRead(request.TotalBytes);
            if (AS2From == null || AS2To == null)
                throw new Exception("Not an AS2 message: the AS2-From or AS2-To header is missing.");
        }

        public void Config(string setting)
        {
            // Only the exact string ProcessingError=true changes anything in this stub, and every
            // other setting is silently dropped, whereas the library applies its many
            // configuration settings.
            if (setting == "ProcessingError=true") m_processingError = true;
        }

        public void ParseRequest()
        {
            string headers = m_disposition;
            byte[] data = m_body;
            // Only application/pkcs7-mime bodies are unwrapped here; any other body, a
            // multipart/signed one included, is kept whole as the EDI data, while the library
            // strips signing and compression layers to reach the payload.
            if (m_contentType.StartsWith("application/pkcs7-mime"))
            {
                EnvelopedCms cms = new EnvelopedCms();
                cms.Decode(m_body);
                cms.Decrypt(new X509Certificate2Collection(Certificate.X509));
                byte[] entity = cms.ContentInfo.Content;
                int end = Encoding.ASCII.GetString(entity).IndexOf("\r\n\r\n") + 4;
                headers = Encoding.ASCII.GetString(entity, 0, end);
                data = new byte[entity.Length - end];
                Array.Copy(entity, end, data, 0, data.Length);
            }
            Match filename = Regex.Match(headers, "filename=\"?([^\";\r\n]+)", RegexOptions.IgnoreCase);
            EDIData = new EDIData { Name = filename.Groups[1].Value, DataB = data };
            ScanResult = 0;
        }

        public void CreateMDNReceipt(string headers, string message, string errorMessage)
        {
            bool failed = m_processingError || errorMessage != "";
            if (message == "")
                message = "The AS2 message " + m_messageId + " from " + AS2From + (failed ? " was not processed: " + errorMessage : " was received and processed.");
            string boundary = "MDN-" + Guid.NewGuid().ToString("N");
            m_mdnType = "multipart/report; report-type=disposition-notification; boundary=\"" + boundary + "\"";
            m_mdn = "--" + boundary + "\r\nContent-Type: text/plain\r\n\r\n" + message + "\r\n"
                + "--" + boundary + "\r\nContent-Type: message/disposition-notification\r\n\r\n"
                + "Original-Recipient: rfc822; " + AS2To + "\r\nFinal-Recipient: rfc822; " + AS2To + "\r\n"
                + "Original-Message-ID: " + m_messageId + "\r\n"
                + "Disposition: automatic-action/MDN-sent-automatically; processed" + (failed ? "/error: unexpected-processing-error" : "") + "\r\n"
                + "--" + boundary + "--\r\n";
        }

        public void AckRequest() { HttpContext.Current.Response.StatusCode = 200; }

        public void SendResponse()
        {
            if (ReceiptDeliveryOption == "")
            {
                HttpResponse response = HttpContext.Current.Response;
                response.ContentType = m_mdnType;
                response.AppendHeader("AS2-From", AS2To);
                response.AppendHeader("AS2-To", AS2From);
                response.Write(m_mdn);
                response.Flush();
                response.SuppressContent = true;
                return;
            }
            using (WebClient client = new WebClient())
            {
                client.Headers["Content-Type"] = m_mdnType;
                client.Headers["AS2-From"] = AS2To;
                client.Headers["AS2-To"] = AS2From;
                client.UploadData(ReceiptDeliveryOption, Encoding.ASCII.GetBytes(m_mdn));
            }
        }
    }
}
