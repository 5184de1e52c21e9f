using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Xml.XPath;
using System.Diagnostics.CodeAnalysis;
using System.Web;

/// <summary>
/// Base for stored items. It holds only the name.
/// </summary>
public class SkyDriveItem
{
    /// <summary>
    /// The short name (file name) of the item.
    /// </summary>
    public string Name
    {
        get;
        set;
    }
}

/// <summary>
/// A stored folder, with the address used to reach it over WebDAV.
/// </summary>
public class SkyDriveFolder : SkyDriveItem
{
    public string WebDAVUrl
    {
        get;
        set;
    }
}

/// <summary>
/// Small string helpers used when parsing Passport headers.
/// </summary>
public static class StringHelpers
{
    public static string After(string src, char c)
    {
        // Returns the text after the first occurrence of c, so After("a b c", ' ') is "b c". If c
        // is absent, the whole string is returned.
        int index = src.IndexOf(c);
        if (index >= 0) return src.Substring(index + 1);
        return src;
    }
}

/// <summary>
/// Implements the passport authentication procedure, as documented in http://msdn.microsoft.com/en-us/library/cc251656.aspx
/// </summary>
public class PassportConnection
{
    /// <summary>
    /// Holds what is needed to rebuild a request, since the login flow may have to send the same
    /// request twice.
    /// </summary>
    protected class InternalWebRequest
    {
        public string Url;
        public string Verb;
        public string Data;
        public string ContentType;
        public System.Collections.Specialized.NameValueCollection Headers;

        public InternalWebRequest(string verb, string url)
        {
            this.Url = url;
            this.Verb = verb;
            this.Data = null;
            this.ContentType = null;
            this.Headers = new System.Collections.Specialized.NameValueCollection();
        }
    }

    private Uri _Uri;
    private CookieContainer _Cookies;

    private string _UserName;
    private string _Password;
    private string _PassportParams;
    private string _PassportLocation;

    /// <summary>
    /// Gets or sets the User-Agent header to send in all HTTP requests. This defaults to MS-DAV-compliant Miniredir - only change this if you're performing some specific action.
    /// </summary>
    public string UserAgent
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the URL of the Passport nexus, which is asked where the login server is. This defaults to https://nexus.passport.com/rdr/pprdr.asp - only change this if you're signing in against another Passport service.
    /// </summary>
    public string NexusUrl
    {
        get;
        set;
    }

    /// <summary>
    /// Creates a new instance of PassportConnection, without starting any connection, or actually doing any operation
    /// </summary>
    public PassportConnection(string userName, string password)
    {
        _UserName = userName;
        _Password = password;
        _Cookies = new CookieContainer();
        _PassportParams = null;
        _PassportLocation = null;
        // This default User-Agent is applied to every request unless it is changed.
        this.UserAgent = "Microsoft-WebDAV-MiniRedir/6.1.7600";
        this.NexusUrl = "https://nexus.passport.com/rdr/pprdr.asp";
    }

    /// <summary>
    /// Send a HTTP GET request to the specified URL, and return the HttpWebResponse object. The authentication procedure will follow any HTTP redirects, and will take care of setting appropriate cookies. The calling routine must close the returned stream when done.
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    public HttpWebResponse SendRequest(string url)
    {
        return SendRequest(new InternalWebRequest("GET", url));
    }

    /// <summary>
    /// Send a HTTP request with the specified verb to the specified URL, and return the HttpWebResponse object. The authentication procedure will follow any HTTP redirects, and will take care of setting appropriate cookies. The calling routine must close the returned stream when done.
    /// </summary>
    /// <param name="url"></param>
    /// <param name="verb"></param>
    /// <returns></returns>
    public HttpWebResponse SendRequest(string url, string verb)
    {
        return SendRequest(new InternalWebRequest(verb, url));
    }

    /// <summary>
    /// Sends a HTTP POST request to the specified URL, and return a HttpWebResponse object. The authentication procedure will follow any HTTP redirects, and will take care of setting appropriate cookies. The calling routine must close the returned stream when done.
    /// </summary>
    /// <param name="url"></param>
    /// <param name="soapAction"></param>
    /// <param name="soapEnvelope"></param>
    /// <returns></returns>
    public HttpWebResponse SendSoapRequest(string url, string soapAction, string soapEnvelope)
    {
        InternalWebRequest req = new InternalWebRequest("POST", url);
        req.ContentType = "text/xml; charset=utf-8";
        req.Data = soapEnvelope;
        req.Headers["SOAPAction"] = soapAction;

        return SendRequest(req);
    }

    /// <summary>
    /// Takes in a web response object, and retrieves all of the response stream data as a string.
    /// </summary>
    /// <param name="resp">HttpWebResponse.</param>
    /// <returns>String.</returns>
    public static string GetResponseData(HttpWebResponse resp)
    {
        // The encoding is detected from a byte order mark when present. Closing the reader also
        // closes the response stream.
        StreamReader reader = new StreamReader(resp.GetResponseStream(), true);
        string respData = reader.ReadToEnd();
        reader.Close();

        return respData;
    }

    /// <summary>
    /// Constructs a web request from the specified url.
    /// </summary>
    /// <param name="spec"></param>
    /// <returns></returns>
    protected HttpWebRequest CreateRequest(InternalWebRequest spec)
    {
        HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(spec.Url);

        req.Method = spec.Verb;
        // Redirects are not followed so that the response carrying WWW-Authenticate and Location
        // reaches CheckPassportAuthentication unchanged.
        req.AllowAutoRedirect = false;
        req.PreAuthenticate = false;
        // Every request shares one cookie container, so cookies set during login are sent on all
        // later requests made by this connection.
        req.CookieContainer = _Cookies;
        req.KeepAlive = true;
        req.UserAgent = UserAgent;
        // "translate: f" is sent on every request alongside any caller headers.
        req.Headers.Add("translate", "f");
        foreach (string hdr in spec.Headers)
        {
            req.Headers.Add(hdr, spec.Headers[hdr]);
        }

        if (spec.ContentType != null)
            req.ContentType = spec.ContentType;

        // Writing the body opens the request stream, after which headers can no longer change, so
        // all headers and ContentType are set before this point.
        if (spec.Data != null)
        {
            var reqStream = new StreamWriter(req.GetRequestStream(), Encoding.UTF8);
            reqStream.Write(spec.Data);
            reqStream.Close();
        }

        return req;
    }

    /// <summary>
    /// Sends a HTTP request based on the specification, following all redirects, and performing the login procedure if required.
    /// </summary>
    /// <param name="reqSpec"></param>
    /// <returns></returns>
    [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Net.HttpWebRequest.GetResponse")]
    protected HttpWebResponse SendRequest(InternalWebRequest reqSpec)
    {
        // The target address is kept because GetPassportToken sends it as OrgUrl, so it must be
        // set before any login step runs.
        _Uri = new Uri(reqSpec.Url);

        try
        {
            var req = CreateRequest(reqSpec);

            var resp = SendRequest(req);
            // A challenge runs the whole login (finding the login server, then getting a token)
            // before the original request is sent again.
            if (CheckPassportAuthentication(resp))
            {
                resp.Close();
                string passportLoginUrl = GetPassportLoginUrl();
                string passportToken = GetPassportToken(passportLoginUrl);

                // An HttpWebRequest can be sent only once, so the request is rebuilt from the same
                // specification before retrying with the token.
                req = CreateRequest(reqSpec);
                // For a token "t=abc" this yields "Passport1.4 from-PP=t=abc".
                req.Headers.Add("Authorization", string.Format("Passport1.4 from-PP={0}", passportToken));

                resp = (HttpWebResponse)req.GetResponse();
            }

            return resp;
        }
        catch (WebException ex) when (ex.Response != null)
        {
            Trace.WriteLine(string.Format("WebException: {0}", ex.Message));

            // Invalid servers can return invalid responses - make sure we return the response they sent back to us, since it might have information.
            // Its body is left unread so that the caller can still read it. A failure with no
            // response at all, such as a refused connection, is not caught.

            // The error response is returned as a normal result, so callers must check StatusCode
            // themselves.
            return (HttpWebResponse)ex.Response;
        }
    }

    [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Net.HttpWebRequest.GetResponse")]
    private HttpWebResponse SendRequest(HttpWebRequest req)
    {
        return (HttpWebResponse)req.GetResponse();
    }

    /// <summary>
    /// Determine if authentication is required on the specified HttpRequest and if so, deal with it.
    /// </summary>
    /// <param name="resp"></param>
    private bool CheckPassportAuthentication(HttpWebResponse resp)
    {
        string header = resp.Headers["WWW-Authenticate"];
        if (header == null)
            return false;

        int index = header.IndexOf(' ');
        if (index < 0)
            return false;

        // Only the text after the first space is kept, so "Passport1.4 a=1,b=2" stores "a=1,b=2".
        // A header with no space means no Passport challenge.
        _PassportParams = header.Substring(index + 1);
        // Location is stored alongside the parameters from the same challenge response.
        _PassportLocation = resp.Headers["Location"];
        return true;
    }

    /// <summary>
    /// Queries the Passport nexus.passport.com URL to find the URL of the loginserver - where authentication should occur.
    /// </summary>
    /// <returns></returns>
    private string GetPassportLoginUrl()
    {
        var req = CreateRequest(new InternalWebRequest("GET", NexusUrl));

        var resp = SendRequest(req);
        var kvs = resp.Headers["PassportURLs"];
        resp.Close();

        if (string.IsNullOrEmpty(kvs))
            throw new PassportException(PassportException.Reason.Protocol, "Expected header PassportURLs in GetPassportLoginUrl");

        Dictionary<string, string> hdrs = ParseHeaderParams(kvs);
        hdrs.TryGetValue("DALogin", out string dalogin);

        if (string.IsNullOrEmpty(dalogin))
            throw new PassportException(PassportException.Reason.Protocol, "Expected parameter DALogin in header PassportURLs in GetPassportLoginUrl");

        if (!dalogin.StartsWith("http"))
            dalogin = "https://" + dalogin;

        return dalogin;
    }

    /// <summary>
    /// Sends a HTTP request to the specific URL, with the appropriate authentication arguments, so that we can get an authentication header response to use in all future requests.
    /// </summary>
    /// <param name="loginUrl"></param>
    /// <returns></returns>
    private string GetPassportToken(string loginUrl)
    {
        // This token is encoded as per the Passport specifications.
        string userNameAndPassword = string.Format("Passport1.4 sign-in={0},pwd={1},OrgVerb=OPTIONS,OrgUrl={2},{3}",
            HttpUtility.UrlEncode(_UserName), HttpUtility.UrlEncode(_Password), _Uri.ToString(), _PassportParams);

        InternalWebRequest loginReq = new InternalWebRequest("GET", loginUrl);
        loginReq.Headers["Authorization"] = userNameAndPassword;

        HttpWebResponse resp;
        try
        {
            resp = SendRequest(CreateRequest(loginReq));
        }
        catch (WebException ex)
        {
            resp = (HttpWebResponse)ex.Response;
            // Only a 401 becomes an authentication PassportException. Any other failure rethrows
            // the original WebException.
            if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                resp.Close();
                throw new PassportException(PassportException.Reason.Authentication, "Authentication did not succeed in GetPassportToken. Wrong user name or password.");
            }
            else
                throw;
        }

        string ainfo = resp.Headers["Authentication-Info"];
        resp.Close();
        if (string.IsNullOrEmpty(ainfo))
            throw new PassportException(PassportException.Reason.Protocol, "Expected header Authentication-Info in GetPassportToken");

        // The scheme word before the first space is dropped before parsing. If there is no space,
        // the whole value is parsed.
        var info = ParseHeaderParams(StringHelpers.After(ainfo, ' '));
        info.TryGetValue("da-status", out string status);

        if (string.IsNullOrEmpty(status))
            throw new PassportException(PassportException.Reason.Protocol, "Expected parameter da-status in header Authentication-Info in GetPassportToken");

        // Any status other than exactly "success" counts as an authentication failure and its
        // value is put in the message.
        if (status != "success")
            throw new PassportException(PassportException.Reason.Authentication, "Authentication did not succeed in GetPassportToken: " + status);

        info.TryGetValue("from-PP", out string fromPP);
        if (string.IsNullOrEmpty(fromPP))
            throw new PassportException(PassportException.Reason.Protocol, "Expected parameter from-PP in header Authentication-Info in GetPassportToken");

        return fromPP;
    }

    /// <summary>
    /// Parses comma-separated key=value pairs into a dictionary.
    /// </summary>
    private static Dictionary<string, string> ParseHeaderParams(string header)
    {
        Dictionary<string, string> dict = new Dictionary<string, string>();

        foreach (var kv in header.Split(','))
        {
            int index = kv.IndexOf('=');
            if (index >= 0)
            {
                // Keys and values are trimmed and URL-decoded, so " a = x%20y" gives "a" -> "x y".
                // Pieces without '=' are skipped, and a repeated key keeps its last value. An
                // empty string gives an empty dictionary.
                dict[HttpUtility.UrlDecode(kv.Substring(0, index).Trim())] = HttpUtility.UrlDecode(kv.Substring(index + 1).Trim());
            }
        }

        return dict;
    }
}

/// <summary>
/// Reason separates malformed or unexpected server replies (Protocol) from rejected credentials
/// (Authentication).
/// </summary>
public class PassportException : ApplicationException
{
    public enum Reason
    {
        Protocol,
        Authentication,
    }

    public Reason Why;

    public PassportException(Reason reason, string msg)
        : base(msg)
    {
        Why = reason;
    }
}

/// <summary>
/// A stored file, with its size and last modification time.
/// </summary>
public class SkyDriveFile : SkyDriveItem
{
    public long Length
    {
        get;
        set;
    }

    public DateTime Modified
    {
        get;
        set;
    }
}
