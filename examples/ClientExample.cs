/*
 * Drives a telemetry client through a fixed order of calls: initialize, log in, list assets, list
 * each asset's outlets, set power and limit on the first outlet found, then read that asset's
 * snapshots. Each call returns a result object that Check inspects. A failure is printed and,
 * except for outlet listing, makes Run return 1. The finally block closes the client on every
 * path, including the early returns.
 */
using TeldaZo;

// Logs in to a telemetry server, lists assets and their outlets, switches one outlet on with a limit and prints its snapshot.
public static class ClientExample
{
    public static int Run(string server, string user, string password)
    {
        var client = new Client();
        try
        {
            // Short-circuiting means Login runs only after Initialize has succeeded.
            if (!Check(client.Initialize(server), "Initialize") || !Check(client.Login(user, password), "Login"))
            {
                return 1;
            }

            GetAssetsResult assets = client.GetAssets();
            if (!Check(assets, "GetAssets"))
            {
                return 1;
            }

            string assetId = null, outletKey = null;
            for (int i = 0; i < assets.Count; i++)
            {
                AssetInfo asset = assets.GetAsset(i);
                Console.WriteLine($"Asset {asset.Name} ({asset.Type}) {asset.Id}");
                GetOutletsResult outlets = client.GetOutlets(asset.Id);
                // A failed outlet listing is printed but only skips that asset, while the other
                // failed steps end the run.
                if (!Check(outlets, "  GetOutlets"))
                {
                    continue;
                }

                for (int j = 0; j < outlets.Count; j++)
                {
                    OutletInfo outlet = outlets.GetOutlet(j);
                    Console.WriteLine($"  Outlet {outlet.Key}: {outlet.DeviceName} channel {outlet.Channel}");
                    // Only the first outlet seen across all assets is kept, together with its
                    // asset's id, for the later calls; every other outlet is only printed.
                    if (outletKey == null)
                    {
                        assetId = asset.Id;
                        outletKey = outlet.Key;
                    }
                }
            }

            // Finding no outlet at all is not treated as an error and returns 0.
            if (outletKey == null)
            {
                Console.WriteLine("No outlet to switch.");
                return 0;
            }

            if (!Check(client.SetPowerAndLimit(assetId, outletKey, true, 25m), "SetPowerAndLimit"))
            {
                return 1;
            }

            Console.WriteLine($"Switched {outletKey} on with a 25 kWh limit.");

            GetSnapshotsResult snapshots = client.GetSnapshots(assetId);
            if (!Check(snapshots, "GetSnapshots"))
            {
                return 1;
            }

            for (int i = 0; i < snapshots.Count; i++)
            {
                OutletSnapshot s = snapshots.GetSnapshot(i);
                if (s.OutletKey == outletKey)
                {
                    // Each Has flag guards its value, so a missing field prints "?" or "-" instead
                    // of a default value.
                    Console.WriteLine($"Snapshot {s.OutletKey}: online {(s.HasOnline ? s.Online : "?")}, meter {(s.HasMeterKwh ? s.MeterKwh + " kWh" : "-")}, " +
                        $"power {(s.HasDesiredPower ? (s.DesiredPower ? "on" : "off") : "?")}, limit {(s.HasLimitKwh ? s.LimitKwh + " kWh" : "-")}");
                }
            }

            return 0;
        }
        finally
        {
            client.Close();
        }
    }

    static bool Check(ResultBase result, string step)
    {
        if (!result.IsSuccess)
        {
            // The HTTP part is appended only when the result has a status code, and the server
            // error code only within it, giving for example " (HTTP 500)" or " (HTTP 500, server
            // error …)".
            Console.WriteLine($"{step} failed: {result.ErrorCode} {result.ErrorMessage}" +
                (result.HasHttpStatusCode ? $" (HTTP {result.HttpStatusCode}" + (result.HasServerErrorCode ? $", server error {result.ServerErrorCode})" : ")") : ""));
        }

        return result.IsSuccess;
    }
}
