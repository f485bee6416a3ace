/*
 * Each test starts a Server from a Seed, connects a Client, and checks login, token and session
 * renewal, asset paging, outlet ordering, snapshots and power or limit writes against that seed.
 * The Seed object stays referenced after Start, and tests change its users, assets and attributes
 * mid-test to change what the server answers. The `using` on the server stops it at the end of
 * each test.
 */
using System.Text.Json.Nodes;
using TeldaZo;
using TelemetryServer;

namespace Tests;

// TeldaZo.Client against the telemetry stand-in, started in-process on a free port for each test.
public class ClientServerTests
{
    const string User = "tenant@example.com", Password = "secret", Asset = "a1";
    /// <summary>
    /// Outlets are listed as o3, o2, o1. Sorting by device then channel gives o1 (d1, 1), o2 (d1,
    /// 2), o3 (d2, 1).
    /// </summary>
    const string Configuration = """{"o3":{"d":"d2","dn":"B","c":1},"o2":{"d":"d1","dn":"A","c":2},"o1":{"d":"d1","dn":"A","c":1}}""";

    static JsonArray Samples(string samples) => JsonNode.Parse(samples)!.AsArray();

    /// <summary>
    /// Asset a1 has the configuration and online samples for o1 (a bool) and o2 (the string
    /// "false"). It also has meter samples for o1 and o2, plus attributes o1 and ch_limit_o1. Asset
    /// a2 has none of these.
    /// </summary>
    static Seed NewSeed() => new()
    {
        Users = { [User] = Password },
        Assets =
        {
            new SeedAsset
            {
                Id = Asset, Name = "Marina", Type = "site",
                Attributes = { ["site_configuration"] = JsonNode.Parse(Configuration), ["o1"] = true, ["ch_limit_o1"] = 10 },
                Timeseries =
                {
                    ["o1_online"] = Samples("""[{"ts":5,"value":true}]"""),
                    ["o2_online"] = Samples("""[{"ts":5,"value":"false"}]"""),
                    ["o1"] = Samples("""[{"ts":1,"value":5},{"ts":2,"value":7.5}]"""),
                    ["o2"] = Samples("""[{"ts":2,"value":3}]""")
                }
            },
            new SeedAsset { Id = "a2", Name = "Camping", Type = "lot" }
        }
    };

    /// <summary>
    /// Passing login: false leaves only Initialize done, for tests that log in themselves.
    /// </summary>
    static Client Connect(Server server, bool login = true)
    {
        var client = new Client();
        Assert.True(client.Initialize(server.Url).IsSuccess);
        Assert.True(!login || client.Login(User, Password).IsSuccess);
        return client;
    }

    /// <summary>
    /// The outlet keys, in the order the result holds them.
    /// </summary>
    static string[] Keys(GetOutletsResult outlets) => Enumerable.Range(0, outlets.Count).Select(i => outlets.GetOutlet(i).Key).ToArray();

    [Fact]
    public void Login_OpensASession_AndRefusesEmptyOrWrongCredentials()
    {
        using var server = Server.Start(NewSeed());
        var client = Connect(server, login: false);

        // An empty user and a whitespace-only password both give 1001.
        Assert.Equal(1001, client.Login("", Password).ErrorCode);
        Assert.Equal(1001, client.Login(User, " ").ErrorCode);
        var wrong = client.Login(User, "wrong");
        // A wrong password gives client code 1003 and carries the HTTP status and the server's own
        // code.
        Assert.Equal((1003, 401, 10), (wrong.ErrorCode, wrong.HttpStatusCode, wrong.ServerErrorCode));
        Assert.False(client.IsAuthenticated);

        Assert.True(client.Login(User, Password).IsSuccess);
        Assert.True(client.IsAuthenticated);
    }

    [Fact]
    public void RefreshSession_UsesTheRefreshToken_AndLogsInAgainWhenItIsRejected()
    {
        var seed = NewSeed();
        // A one-second refresh token lets the test outlive it.
        seed.RefreshSeconds = 1;
        using var server = Server.Start(seed);
        var client = Connect(server);

        seed.Users[User] = "changed"; // a login would fail now: only the refresh token renews
        Assert.True(client.RefreshSession().IsSuccess);
        Assert.True(client.GetAssets().IsSuccess);

        Thread.Sleep(1200); // refresh token expired: the stored credentials are tried
        // The fallback login fails because the password was changed, so 1003 comes back.
        Assert.Equal(1003, client.RefreshSession().ErrorCode);
        seed.Users[User] = Password;
        Assert.True(client.RefreshSession().IsSuccess);
        Assert.True(client.GetAssets().IsSuccess);
    }

    [Fact]
    public void ExpiredToken_IsRenewed_AndTheCallRetried()
    {
        var seed = NewSeed();
        // With a one-second access token, the call below runs with an expired token and still
        // returns both assets.
        seed.TokenSeconds = 1;
        using var server = Server.Start(seed);
        var client = Connect(server);

        Thread.Sleep(1200);
        Assert.Equal(2, client.GetAssets().Count);
    }

    [Fact]
    public void GetAssets_ReturnsIdNameAndType()
    {
        using var server = Server.Start(NewSeed());
        var assets = Connect(server).GetAssets();

        Assert.True(assets.IsSuccess);
        Assert.Equal(new[] { "a1 Marina site", "a2 Camping lot" },
            Enumerable.Range(0, assets.Count).Select(i => assets.GetAsset(i)).Select(a => $"{a.Id} {a.Name} {a.Type}"));
    }

    [Fact]
    public void GetAssets_PagesUntilAShortPage_DropsDuplicateIds_AndFailsPast30FullPages()
    {
        var seed = NewSeed();
        using var server = Server.Start(seed);
        var client = Connect(server);

        // The asset at index 120 reuses id x5, so 250 assets yield 249 distinct ids.
        seed.Assets = Enumerable.Range(0, 250).Select(i => new SeedAsset { Id = "x" + (i == 120 ? 5 : i) }).ToList();
        Assert.Equal(249, client.GetAssets().Count);

        // 3000 assets are enough to go past the 30 full pages the test name sets as the bound.
        seed.Assets = Enumerable.Range(0, 3000).Select(i => new SeedAsset { Id = "x" + i }).ToList();
        Assert.Equal(1009, client.GetAssets().ErrorCode);
    }

    [Fact]
    public void GetOutlets_OrdersByDeviceThenChannel_ReadsAStringConfiguration_AndRefusesMissingOrInvalidOnes()
    {
        var seed = NewSeed();
        using var server = Server.Start(seed);
        var client = Connect(server);

        var outlets = client.GetOutlets(Asset);
        Assert.Equal(new[] { "o1", "o2", "o3" }, Keys(outlets));
        Assert.Equal(("d1", "A", 1), (outlets.GetOutlet(0).DeviceId, outlets.GetOutlet(0).DeviceName, outlets.GetOutlet(0).Channel));

        // Storing the configuration as a JSON string instead of an object gives the same outlets
        // in the same order.
        seed.Assets[0].Attributes["site_configuration"] = Configuration;
        Assert.Equal(new[] { "o1", "o2", "o3" }, Keys(client.GetOutlets(Asset)));

        // a2 has no configuration and gives 1009. Invalid JSON gives 1008, and a blank asset id
        // gives 1001.
        Assert.Equal(1009, client.GetOutlets("a2").ErrorCode);
        seed.Assets[1].Attributes["site_configuration"] = "{not json";
        Assert.Equal(1008, client.GetOutlets("a2").ErrorCode);
        Assert.Equal(1001, client.GetOutlets(" ").ErrorCode);
    }

    [Fact]
    public void GetSnapshots_ReadsOnlineFlags_MetersOnlyOfOnlineOutlets_PowerAndLimit()
    {
        using var server = Server.Start(NewSeed());
        var snapshots = Connect(server).GetSnapshots(Asset);

        // One snapshot per configured outlet, in the sorted order o1, o2, o3.
        Assert.Equal(3, snapshots.Count);
        var (o1, o2, o3) = (snapshots.GetSnapshot(0), snapshots.GetSnapshot(1), snapshots.GetSnapshot(2));
        // For o1: online true at ts 5, meter from the latest sample (7.5 at ts 2, as text),
        // desired power from attribute o1, limit "10" from ch_limit_o1.
        Assert.Equal((true, true, 5L, "7.5", 2L, true, true, "10"),
            (o1.HasOnline, o1.Online, o1.OnlineTimestampUnixMilliseconds, o1.MeterKwh, o1.MeterTimestampUnixMilliseconds, o1.HasDesiredPower, o1.DesiredPower, o1.LimitKwh));
        // The string "false" reads as offline. o2 then reports no meter even though o2 samples
        // exist.
        Assert.Equal((true, false, false, false, false), (o2.HasOnline, o2.Online, o2.HasMeterKwh, o2.HasDesiredPower, o2.HasLimitKwh));
        Assert.Equal(("o3", false, false), (o3.OutletKey, o3.HasOnline, o3.HasMeterKwh));
    }

    [Fact]
    public void SetPowerSetLimitAndSetPowerAndLimit_AreReadBackBySnapshots_AndRefuseNegativeLimits()
    {
        using var server = Server.Start(NewSeed());
        var client = Connect(server);
        (bool, bool, string) Read() => client.GetSnapshots(Asset).GetSnapshot(1) is var s ? (s.HasDesiredPower, s.DesiredPower, s.LimitKwh) : default;

        Assert.True(client.SetPower(Asset, "o2", true).IsSuccess);
        Assert.True(client.SetLimit(Asset, "o2", 12.5m).IsSuccess);
        Assert.Equal((true, true, "12.5"), Read());

        Assert.True(client.SetPowerAndLimit(Asset, "o2", false, 3m).IsSuccess);
        // The decimal 3m is read back as "3".
        Assert.Equal((true, false, "3"), Read());

        Assert.Equal(1001, client.SetLimit(Asset, "o2", -1m).ErrorCode);
        Assert.Equal(1001, client.SetPowerAndLimit(Asset, "o2", true, -0.5m).ErrorCode);
        // The refused writes left the earlier power and limit in place.
        Assert.Equal((true, false, "3"), Read());
    }

    [Fact]
    public void Close_EndsTheSession()
    {
        using var server = Server.Start(NewSeed());
        var client = Connect(server);

        client.Close();
        Assert.False(client.IsAuthenticated);
        // After Close, calls fail with 1010.
        Assert.Equal(1010, client.GetAssets().ErrorCode);
    }
}
