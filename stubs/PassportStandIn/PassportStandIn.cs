// A plain stand-in for the Passport 1.4 sign-in services (the nexus and the login server) and for a
// server that guards its resources with them. Those services are not rebuilt here: this answers on
// http://127.0.0.1:<port>/ for one account, written from what PassportConnection sends and reads,
// so that the library can be run and tested on a machine that reaches none of them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

/// <summary>
/// Plays the nexus (/rdr/pprdr.asp), the login server (/login2.srf) and a guarded server (every
/// other path) for one account.
/// </summary>
public class PassportStandIn : IDisposable
{
    private const string SessionCookie = "MSPAuth";

    private HttpListener _Listener;
    private string _UserName;
    private string _Password;
    private HashSet<string> _Tokens = new HashSet<string>();
    private HashSet<string> _Sessions = new HashSet<string>();

    /// <summary>
    /// The address this stand-in listens on, ending in a slash.
    /// </summary>
    public string BaseUrl
    {
        get;
        private set;
    }

    /// <summary>
    /// How many tokens the login server has issued, that is how many sign-ins succeeded.
    /// </summary>
    public int TokensIssued
    {
        get
        {
            lock (_Tokens)
            {
                return _Tokens.Count;
            }
        }
    }

    /// <summary>
    /// Creates a stand-in for http://127.0.0.1:port/ that accepts only the given name and password.
    /// </summary>
    public PassportStandIn(int port, string userName, string password)
    {
        _UserName = userName;
        _Password = password;
        BaseUrl = string.Format("http://127.0.0.1:{0}/", port);
        _Listener = new HttpListener();
        _Listener.Prefixes.Add(BaseUrl);
    }

    /// <summary>
    /// Starts listening, and answers requests on a background thread until stopped.
    /// </summary>
    public void Start()
    {
        _Listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Stops listening.
    /// </summary>
    public void Dispose()
    {
        _Listener.Close();
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = _Listener.GetContext();
            }
            catch (Exception)
            {
                // The listener was closed.
                return;
            }

            try
            {
                Answer(context.Request, context.Response);
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    private void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        string path = request.Url.AbsolutePath;
        string authorization = request.Headers["Authorization"] ?? "";

        if (path == "/rdr/pprdr.asp")
        {
            response.AddHeader("PassportURLs", "DARealm=Passport.Net,DALogin=" + BaseUrl + "login2.srf");
        }
        else if (path == "/login2.srf")
        {
            Login(authorization, response);
        }
        else
        {
            Guard(request, authorization, response);
        }
    }

    private void Login(string authorization, HttpListenerResponse response)
    {
        // "Passport1.4 sign-in=…,pwd=…,OrgVerb=…,OrgUrl=…,…" with URL-encoded values.
        var fields = new Dictionary<string, string>();
        foreach (var field in authorization.Substring(authorization.IndexOf(' ') + 1).Split(','))
        {
            int index = field.IndexOf('=');
            if (index >= 0)
                fields[field.Substring(0, index).Trim()] = HttpUtility.UrlDecode(field.Substring(index + 1).Trim());
        }

        string userName, password, orgUrl;
        if (authorization.StartsWith("Passport1.4 ")
            && fields.TryGetValue("sign-in", out userName) && userName == _UserName
            && fields.TryGetValue("pwd", out password) && password == _Password)
        {
            string fromPP = "'t=" + NewSecret() + "&p='";
            lock (_Tokens)
            {
                _Tokens.Add(fromPP);
            }

            fields.TryGetValue("OrgUrl", out orgUrl);
            response.AddHeader("Authentication-Info", "Passport1.4 da-status=success,from-PP=" + fromPP + ",ru=" + orgUrl);
        }
        else
        {
            response.StatusCode = (int)HttpStatusCode.Unauthorized;
            response.AddHeader("WWW-Authenticate", "Passport1.4 da-status=failed");
        }
    }

    private void Guard(HttpListenerRequest request, string authorization, HttpListenerResponse response)
    {
        const string tokenPrefix = "Passport1.4 from-PP=";
        bool hasToken, hasSession;
        lock (_Tokens)
        {
            hasToken = authorization.StartsWith(tokenPrefix) && _Tokens.Contains(authorization.Substring(tokenPrefix.Length));
            var cookie = request.Cookies[SessionCookie];
            hasSession = cookie != null && _Sessions.Contains(cookie.Value);
            if (hasToken)
            {
                var session = NewSecret();
                _Sessions.Add(session);
                response.AppendCookie(new Cookie(SessionCookie, session, "/"));
            }
        }

        if (!hasToken && !hasSession)
        {
            // The Passport challenge: the client is sent to sign in and then to try again.
            response.StatusCode = (int)HttpStatusCode.Found;
            response.AddHeader("WWW-Authenticate", string.Format("Passport1.4 lc=1033,id=10,tw=3600,ru={0},ct={1}",
                Uri.EscapeDataString(request.Url.ToString()), DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            response.AddHeader("Location", BaseUrl + "login2.srf");
            return;
        }

        var body = new StringBuilder();
        body.AppendLine(request.HttpMethod + " " + request.Url.AbsolutePath);
        if (request.Headers["SOAPAction"] != null)
            body.AppendLine("SOAPAction: " + request.Headers["SOAPAction"]);
        if (request.HasEntityBody)
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                body.Append(reader.ReadToEnd());
            }
        }

        var bytes = Encoding.UTF8.GetBytes(body.ToString());
        response.ContentType = "text/plain; charset=utf-8";
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    private static string NewSecret()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    }
}
