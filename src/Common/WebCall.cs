namespace SmartSearch.Plugin.Common
{
    /// <summary>
    /// One camera CGI call for Web.ExecWebCall. Address is http(s)://host:port and Url is appended
    /// to it as is; only POST and PUT send a Body or a file.
    /// </summary>
    public class WebCall
    {
        public string Address;
        public string Url;
        public string Username;
        public string Password;
        public string Method;
        public string ContentType;
        public string Body;
        public string Expected;
        public int Timeout;
        public byte[] FileContent;
        public string FileFieldName;
        public string FileName;
        public bool LogErr = true;
    }
}
