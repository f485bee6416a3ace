/*
 * Decrypts a comma-separated settings string from the TP_Licensing2 environment variable, using
 * TP_Licensing as the passphrase, into four properties; the static helpers encrypt or decrypt
 * other strings with the same passphrase.
 */
namespace TOURISTServiceUI;

public class AppHelpers
{
    public string Alpha { get; }
    public string Beta { get; }
    public string Gamma { get; }
    public string Delta { get; }

    public AppHelpers()
    {
        // The machine-wide variable is tried first, then the process environment, then an empty
        // string.
        string userPass = Environment.GetEnvironmentVariable("TP_Licensing", EnvironmentVariableTarget.Machine) ?? Environment.GetEnvironmentVariable("TP_Licensing") ?? string.Empty;
        string cipher2 = Environment.GetEnvironmentVariable("TP_Licensing2", EnvironmentVariableTarget.Machine) ?? Environment.GetEnvironmentVariable("TP_Licensing2") ?? string.Empty;
        string loader = StringCipher.Decrypt(cipher2, userPass);
        // Drops the first and last characters and every double quote, then splits on commas:
        // ["a","b","c","d"] becomes a, b, c, d; fewer than four fields throws.
        string[] parts = loader.Substring(1, loader.Length - 1 - 1).Replace("\"", "").Split(',');
        Alpha = parts[0];
        Beta = parts[1];
        // Gamma takes the fourth field and Delta the third.
        Gamma = parts[3];
        Delta = parts[2];
    }

    public static string Crypt(string encoder)
    {
        string userPass = Environment.GetEnvironmentVariable("TP_Licensing", EnvironmentVariableTarget.Machine) ?? Environment.GetEnvironmentVariable("TP_Licensing") ?? string.Empty;
        return StringCipher.Encrypt(encoder, userPass);
    }

    public static string UnCrypt(string encoder)
    {
        string userPass = Environment.GetEnvironmentVariable("TP_Licensing", EnvironmentVariableTarget.Machine) ?? Environment.GetEnvironmentVariable("TP_Licensing") ?? string.Empty;
        return StringCipher.Decrypt(encoder, userPass);
    }
}
