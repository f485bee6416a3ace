// Stands in for the chart maker's licence-signature check (AvaloniaLicenseSignature.Decode),
// which is not available. It verifies nothing and refuses every key.
using System;

internal static class AvaloniaLicenseSignature
{
    /// <summary>
    /// Refuses the given licence key: no signature can be verified here.
    /// </summary>
    public static LicenseInfo Decode(string licenseKey, string publicKey)
    {
        throw new InvalidOperationException("The licence key could not be verified.");
    }
}
