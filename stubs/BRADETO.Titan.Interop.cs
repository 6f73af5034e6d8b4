// Stand-in for the BRADETO Titan server's interop API (BRADETO.Titan.Interop). The Titan server is
// the host program of this web interface and is not to be had here: this file holds only what
// src/Web/as2.aspx.cs calls. Its settings are the appSettings of src/Web/Web.config. It holds no
// licence for the Titan server's AS2 module, so every AS2 logon is refused with ERR_FEATURE_OFF.
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Hosting;

namespace BRADETO.Titan.Interop
{
    public enum EResult { ERR_NONE = 0, ERR_FEATURE_OFF, ERR_QUOTA_EXCEEDED, ERR_OBJECT_CREATE, ERR_PARAM_NOT_FOUND }

    [Flags]
    public enum ETitanFileOpenCaps { Write = 1, Version1 = 2 }

    public interface IServerAPIResult
    {
        int ErrorCode { get; }
        object Result { get; }
    }

    public class ServerAPIResult : IServerAPIResult
    {
        public ServerAPIResult(EResult errorCode, object result) { ErrorCode = (int)errorCode; Result = result; }
        public int ErrorCode { get; private set; }
        public object Result { get; private set; }
    }

    public interface IServer
    {
        object CreateFileSystem();
        string GetAS2ServerCertificate();
        void SRLogMsg(int status, string message);
        void LogException(string message);
        void SetLastError(int errorCode, string message);
        string GetErrorMessage(int errorCode);
    }

    public class TitanServer : IServer
    {
        internal static string Setting(string name) { return ConfigurationManager.AppSettings[name]; }

        internal static string MapPath(string path) { return HostingEnvironment.MapPath(path); }

        public object CreateFileSystem() { return new FileSystem(); }

        public string GetAS2ServerCertificate()
        {
            byte[] pfx = File.ReadAllBytes(MapPath(Setting("AS2ServerCertificate")));
            string base64 = Convert.ToBase64String(new X509Certificate2(pfx, Setting("AS2PartnerTimeStamp")).RawData);
            StringBuilder pem = new StringBuilder("-----BEGIN CERTIFICATE-----\n");
            for (int i = 0; i < base64.Length; i += 64)
                pem.Append(base64.Substring(i, Math.Min(64, base64.Length - i))).Append('\n');
            return pem.Append("-----END CERTIFICATE-----\n").ToString();
        }

        public void SRLogMsg(int status, string message)
        {
            File.AppendAllText(MapPath(Setting("ServerLog")), DateTime.Now.ToString("s") + " [" + status + "] " + message + Environment.NewLine);
        }

        public void LogException(string message) { SRLogMsg(1, message); }

        public void SetLastError(int errorCode, string message) { SRLogMsg(1, "Error " + errorCode + ": " + message); }

        public string GetErrorMessage(int errorCode) { return ((EResult)errorCode).ToString(); }
    }

    public class FileSystem
    {
        public IServerAPIResult Logon(string user, string password, string ipAddress, string protocol)
        {
            // AS2 is a licensed module of the Titan server, and this stand-in holds no licence for it.
            return new ServerAPIResult(EResult.ERR_FEATURE_OFF, null);
        }

        public IServerAPIResult ServerGetParam(string session, string name)
        {
            string value = TitanServer.Setting(name);
            return new ServerAPIResult(value == null ? EResult.ERR_PARAM_NOT_FOUND : EResult.ERR_NONE, value);
        }

        public IServerAPIResult UserGetParam(string session, string name) { return ServerGetParam(session, name); }

        public IServerAPIResult AS2GetPartnerCertificate(string session, int which)
        {
            return new ServerAPIResult(EResult.ERR_NONE, TitanServer.MapPath(TitanServer.Setting("AS2ServerCertificate")));
        }

        public IServerAPIResult OpenFileStream(string session, string path, int caps, long size)
        {
            try { return new ServerAPIResult(EResult.ERR_NONE, new BRADETOStream(File.Create(TitanServer.MapPath(path)))); }
            catch (Exception) { return new ServerAPIResult(EResult.ERR_OBJECT_CREATE, null); }
        }
    }

    public class BRADETOStream
    {
        readonly Stream m_stream;

        public BRADETOStream(Stream stream) { m_stream = stream; }

        public void Seek(long offset, int origin) { m_stream.Seek(offset, (SeekOrigin)origin); }

        public IServerAPIResult Write(byte[] data, ulong count)
        {
            m_stream.Write(data, 0, (int)count);
            return new ServerAPIResult(EResult.ERR_NONE, count);
        }

        public void Close(int commit) { m_stream.Close(); }
    }
}
