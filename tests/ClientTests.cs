/*
 * Checks the Client's own rules without a server. Initialize accepts only a bare https origin and
 * only once. Calls fail with distinct codes before Initialize, before Login and after Close. A
 * newly constructed result reports that nothing was performed.
 */
using TeldaZo;

namespace Tests;

public class ClientTests
{
    [Fact]
    public void Initialize_RefusesAnythingButAnHttpsOrigin_AndASecondCall()
    {
        // Covers plain http, an https URL with a path, and one with a query.
        foreach (var server in new[] { "http://localhost", "https://localhost/api", "https://localhost/?a=1" })
        {
            Assert.Equal(ClientErrorCode.InvalidConfiguration, new Client().Initialize(server).ErrorCode);
        }

        var client = new Client();
        Assert.True(client.Initialize("https://localhost:1").IsSuccess);
        // A second Initialize on a configured client is refused.
        Assert.Equal(ClientErrorCode.InvalidConfiguration, client.Initialize("https://localhost:1").ErrorCode);
    }

    [Fact]
    public void Calls_FailBeforeInitializeAndLogin_AndAfterClose()
    {
        var client = new Client();
        // Before Initialize, calls report InvalidConfiguration, not NotAuthenticated.
        Assert.Equal(ClientErrorCode.InvalidConfiguration, client.GetAssets().ErrorCode);

        client.Initialize("https://localhost:1");
        var assets = client.GetAssets();
        Assert.False(assets.IsSuccess);
        Assert.Equal(ClientErrorCode.NotAuthenticated, assets.ErrorCode);
        Assert.Equal(ClientErrorCode.NotAuthenticated, client.SetPower("a", "o", true).ErrorCode);

        // After Close every call, Initialize included, reports ClientDisposed.
        client.Close();
        Assert.Equal(ClientErrorCode.ClientDisposed, client.Login("user", "pw").ErrorCode);
        Assert.Equal(ClientErrorCode.ClientDisposed, client.GetOutlets("a").ErrorCode);
        Assert.Equal(ClientErrorCode.ClientDisposed, client.Initialize("https://localhost:1").ErrorCode);
    }

    [Fact]
    public void FreshResult_ReportsNotPerformed()
    {
        var result = new LoginResult();
        Assert.False(result.IsSuccess);
        Assert.Equal(ClientErrorCode.OperationNotPerformed, result.ErrorCode);
        // A default result carries no HTTP status.
        Assert.False(result.HasHttpStatusCode);
    }
}
