/*
 * Runs PassportConnection through the whole sign-in against a fresh PassportStandIn on a free
 * loopback port, and against small HttpListener servers that give odd nexus or login answers. Each
 * test builds a connection with Connect, which points NexusUrl at a nexus. The tests then check
 * status codes, bodies, exception types with their Why reason, and how many tokens the login
 * server issued. xUnit makes a new instance for each test, so the constructor and Dispose start
 * and close one server per test. StringHelpersTests checks After.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>
/// Runs PassportConnection against the Passport stand-in, started afresh for each test.
/// </summary>
public class PassportConnectionTests : IDisposable
{
    private const string UserName = "user@example.com";
    // The comma and the space must reach the login server URL-encoded.
    private const string Password = "s3cret, too";

    private PassportStandIn _StandIn;

    public PassportConnectionTests()
    {
        // FreePort releases the port before PassportStandIn binds it, so the listener takes it up
        // again here.
        _StandIn = new PassportStandIn(FreePort(), UserName, Password);
        _StandIn.Start();
    }

    public void Dispose()
    {
        _StandIn.Dispose();
    }

    [Fact]
    public void SignsInOnChallengeThenReusesTheSessionCookie()
    {
        // PassportStandIn's /rdr/pprdr.asp answers with a PassportURLs header whose DALogin is its
        // own /login2.srf.
        var connection = Connect(Password, _StandIn.BaseUrl + "rdr/pprdr.asp");

        // With no token and no cookie, Guard first answers with a 302 challenge, so an OK here
        // means the connection signed in and then retried.
        var get = connection.SendRequest(_StandIn.BaseUrl + "docs/");
        Assert.Equal(HttpStatusCode.OK, get.StatusCode);
        // The body echoes the method and the path; TrimEnd drops the newline that AppendLine adds.
        Assert.Equal("GET /docs/", PassportConnection.GetResponseData(get).TrimEnd());
        Assert.Equal(1, _StandIn.TokensIssued);

        var propfind = connection.SendRequest(_StandIn.BaseUrl + "docs/", "PROPFIND");
        Assert.Equal(HttpStatusCode.OK, propfind.StatusCode);
        Assert.Equal("PROPFIND /docs/", PassportConnection.GetResponseData(propfind).TrimEnd());
        // TokensIssued is still 1, so the PROPFIND got through on the MSPAuth session cookie set
        // after the first sign-in, with no second sign-in.
        Assert.Equal(1, _StandIn.TokensIssued);
    }

    [Fact]
    public void SoapRequestReachesTheServerAfterSignIn()
    {
        var connection = Connect(Password, _StandIn.BaseUrl + "rdr/pprdr.asp");

        var resp = connection.SendSoapRequest(_StandIn.BaseUrl + "soap", "urn:test#Ping", "<Envelope>ping</Envelope>");

        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        // Guard writes the method and path line, the SOAPAction line, and then the request body;
        // ReplaceLineEndings evens out the line ends that AppendLine writes.
        Assert.Equal("POST /soap\nSOAPAction: urn:test#Ping\n<Envelope>ping</Envelope>",
            PassportConnection.GetResponseData(resp).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void WrongPasswordIsAnAuthenticationFailure()
    {
        // Login compares the URL-decoded pwd field, so "wrong" gets a 401 with da-status=failed
        // and no token is issued.
        var connection = Connect("wrong", _StandIn.BaseUrl + "rdr/pprdr.asp");

        var ex = Assert.Throws<PassportException>(() => connection.SendRequest(_StandIn.BaseUrl + "docs/"));

        Assert.Equal(PassportException.Reason.Authentication, ex.Why);
        Assert.Equal(0, _StandIn.TokensIssued);
    }

    [Fact]
    public void RefusalIsReturnedAsTheResponse()
    {
        var connection = Connect(Password, _StandIn.BaseUrl + "rdr/pprdr.asp");

        // A direct request to /login2.srf carries no Passport1.4 header, so Login answers with a
        // 401 and an empty body; the test expects that 401 to come back as the response.
        var resp = connection.SendRequest(_StandIn.BaseUrl + "login2.srf");

        Assert.Equal(HttpStatusCode.Unauthorized, resp.StatusCode);
        Assert.Equal("", PassportConnection.GetResponseData(resp));
    }

    [Fact]
    public void UnreachableServersRaiseTheirWebException()
    {
        var connection = Connect(Password, _StandIn.BaseUrl + "rdr/pprdr.asp");
        // A port just freed by FreePort has no listener, so the connection is refused.
        Assert.Throws<WebException>(() => connection.SendRequest(string.Format("http://127.0.0.1:{0}/docs/", FreePort())));

        // A nexus that names a login server that no one listens on.
        var nexusUrl = string.Format("http://127.0.0.1:{0}/", FreePort());
        var nexus = new HttpListener();
        nexus.Prefixes.Add(nexusUrl);
        nexus.Start();
        // This nexus answers only its first request, with a DALogin whose port has no listener.
        nexus.GetContextAsync().ContinueWith(context =>
        {
            context.Result.Response.AddHeader("PassportURLs", string.Format("DALogin=http://127.0.0.1:{0}/login", FreePort()));
            context.Result.Response.Close();
        });
        try
        {
            Assert.Throws<WebException>(() => Connect(Password, nexusUrl).SendRequest(_StandIn.BaseUrl + "docs/"));
        }
        finally
        {
            nexus.Close();
        }
    }

    /// <summary>
    /// Cases: no PassportURLs, no DALogin, no Authentication-Info, a from-PP with no da-status,
    /// da-status=failed, and success without from-PP; only the failed case is expected as
    /// Authentication.
    /// </summary>
    [Theory]
    [InlineData(null, null, PassportException.Reason.Protocol)]
    [InlineData("DARealm=Passport.Net,DAReg=x", null, PassportException.Reason.Protocol)]
    [InlineData("DALogin={login}", null, PassportException.Reason.Protocol)]
    [InlineData("DALogin={login}", "Passport1.4 from-PP=x", PassportException.Reason.Protocol)]
    [InlineData("DALogin={login}", "Passport1.4 da-status=failed", PassportException.Reason.Authentication)]
    [InlineData("DALogin={login}", "Passport1.4 da-status=success", PassportException.Reason.Protocol)]
    public void UnexpectedSignInAnswersArePassportExceptions(string passportUrls, string authenticationInfo, PassportException.Reason why)
    {
        // A nexus at /nexus that sends passportUrls ({login} standing for its own /login) as the
        // PassportURLs header, and a login server at /login that sends authenticationInfo.
        var baseUrl = string.Format("http://127.0.0.1:{0}/", FreePort());
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        // A background thread cannot keep the test process running; closing the listener makes
        // GetContext throw, which ends the loop.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var context = listener.GetContext();
                    if (context.Request.Url.AbsolutePath == "/login" && authenticationInfo != null)
                        context.Response.AddHeader("Authentication-Info", authenticationInfo);
                    else if (context.Request.Url.AbsolutePath == "/nexus" && passportUrls != null)
                        context.Response.AddHeader("PassportURLs", passportUrls.Replace("{login}", baseUrl + "login"));
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }) { IsBackground = true }.Start();

        try
        {
            var connection = Connect(Password, baseUrl + "nexus");
            // The request goes to PassportStandIn's guarded path, whose challenge sends the
            // connection to this listener's /nexus.
            var ex = Assert.Throws<PassportException>(() => connection.SendRequest(_StandIn.BaseUrl + "docs/"));
            Assert.Equal(why, ex.Why);
        }
        finally
        {
            listener.Close();
        }
    }

    private static PassportConnection Connect(string password, string nexusUrl)
    {
        var connection = new PassportConnection(UserName, password);
        connection.NexusUrl = nexusUrl;
        return connection;
    }

    private static int FreePort()
    {
        // Port 0 makes the system choose a free loopback port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public class StringHelpersTests
{
    [Theory]
    [InlineData("a b c", "b c")]
    [InlineData("abc", "abc")]
    public void AfterKeepsTheTextAfterTheFirstSpaceOrTheWholeString(string src, string expected)
    {
        // "a b c" gives "b c", so only the first space splits; "abc" has no space and comes back
        // whole.
        Assert.Equal(expected, StringHelpers.After(src, ' '));
    }
}
