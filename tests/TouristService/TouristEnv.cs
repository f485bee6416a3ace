using MySqlConnector;
using TOURISTServiceUI;
using TOURISTServiceUI.FileSystem;
using TOURISTServiceUI.Services;

namespace Tests.TouristService;

// The TouristService tests share AppServices.Ini and the servers: one collection, run one after another.
[CollectionDefinition("TouristService", DisableParallelization = true)]
public sealed class TouristServiceCollection;

// Settings of the TouristService tests: the TP_ variables of AppHelpers (the password that test.sh
// gave MariaDB's user master is tried third, after three wrong ones), a fresh INI, the servers.
public static class TouristEnv
{
    /// <summary>
    /// TP_Licensing2 decrypts only with this same passphrase in TP_Licensing.
    /// </summary>
    public const string Passphrase = "tourist-test-passphrase";

    [System.Runtime.CompilerServices.ModuleInitializer] // before any test, also one run alone
    internal static void SetPasswords()
    {
        Environment.SetEnvironmentVariable("TP_Licensing", Passphrase);
        // CheckConnection_tries_the_passwords_in_turn counts access-denied errors against the
        // order of this list.
        Environment.SetEnvironmentVariable("TP_Licensing2", StringCipher.Encrypt(
            $"[\"wrong-1\",\"wrong-2\",\"{Environment.GetEnvironmentVariable("TS_DB_PASSWORD")}\",\"wrong-3\"]", Passphrase));
    }

    // Set by test.sh, which starts MariaDB and Samba; without them the test fails.
    public static string Env(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set: run the tests with test.sh, which starts MariaDB and Samba.");

    public static string TempDir() => Directory.CreateTempSubdirectory("tourist-test").FullName;

    // A new INI in a temporary folder with the given entries ("Section/Key" = value) becomes AppServices.Ini.
    public static IniFile Ini(params (string Key, object Value)[] entries)
    {
        // Each call gets a new folder and remembers its path for Saved.
        var ini = new IniFile(_iniPath = Path.Combine(TempDir(), "tourist-service.ini"));
        // Every INI starts out pointing at the local MariaDB on port 3306. The entries may
        // override both.
        ini.Write("EES", "IpAdresse", "127.0.0.1");
        ini.Write("EES", "PORT", "3306");
        foreach (var (key, value) in entries)
            ini.Write(key.Split('/')[0], key.Split('/')[1], value);
        ini.Save();
        // Installed as AppServices.Ini so that the code under test reads it.
        return AppServices.Ini = ini;
    }

    static string _iniPath = "";

    // What the program saved to the INI, read back from the file.
    public static IniFile Saved()
    {
        // Reading the file anew shows only what was actually saved, not what sits in memory.
        var ini = new IniFile(_iniPath);
        ini.Load();
        return ini;
    }

    public static object? Sql(string sql)
    {
        // Connects without a default database, so each statement must name its database.
        using var connection = new MySqlConnection(
            $"Server=127.0.0.1;Port=3306;User ID=master;Password={Env("TS_DB_PASSWORD")}");
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        // Returns the first column of the first row.
        return command.ExecuteScalar();
    }
}
