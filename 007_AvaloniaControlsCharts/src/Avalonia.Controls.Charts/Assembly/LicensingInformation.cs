/*
 * Reads license keys from AppContext data entries and turns each into a LicenseInfo by passing it,
 * with a public key, to AvaloniaLicenseSignature.Decode. LoadLicenses supplies the built-in key
 * when none is given and collects the results in order. LicenseInfo holds licensee, expiry, build
 * limit, product, platform and app lists, and its ToString renders them for diagnostics.
 * ProductName and ProductId wrap a string and convert to and from it implicitly, so lists of them
 * can be built and printed as plain text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

#nullable enable

#pragma warning disable CS0105

/// <summary>
/// ToString writes only the non-null fields, e.g. both set gives "{ EntryAssemblyName = A,
/// MacOSAppId = B }", while both null gives "{  }".
/// </summary>
internal class AppIdentifiers
{
    public string? EntryAssemblyName { get; set; }
    public string? MacOSAppId { get; set; }
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("{ ");
        if (EntryAssemblyName is not null)
        {
            sb.Append($"{"EntryAssemblyName"} = {EntryAssemblyName}");
        }
        if (MacOSAppId is not null)
        {
            // The separator is needed only when the first field was written before this one.
            if (EntryAssemblyName is not null)
            {
                sb.Append(", ");
            }
            sb.Append($"{"MacOSAppId"} = {MacOSAppId}");
        }
        sb.Append(" }");
        return sb.ToString();
    }
}

internal class LicenseInfo
{
    long _timestamp;
    public long Timestamp { set { _timestamp = value; } }
    string _licensee = "";
    public string Licensee { get => _licensee; set => _licensee = value; }
    DateTimeOffset? _expiresAt;
    public DateTimeOffset? ExpiresAt { get => _expiresAt; set => _expiresAt = value; }
    DateTimeOffset? _maximumBuildTimestamp;
    public DateTimeOffset? MaximumBuildTimestamp { get => _maximumBuildTimestamp; set => _maximumBuildTimestamp = value; }
    List<ProductId> _products = new List<ProductId>();
    public List<ProductId> Products { get => _products; set => _products = value; }
    List<ProductName> _platforms = new List<ProductName>();
    public List<ProductName> Platforms { get => _platforms; set => _platforms = value; }
    List<AppIdentifiers> _apps = new List<AppIdentifiers>();
    public List<AppIdentifiers> Apps { get => _apps; set => _apps = value; }

    /// <summary>
    /// A null publicKey falls back to the built-in key; any parse or validation failure surfaces
    /// from Decode, not here.
    /// </summary>
    public static LicenseInfo ParseLicense(string licenseKey, string? publicKey = null)
    {
        return AvaloniaLicenseSignature.Decode(licenseKey, publicKey ?? "AwAAAAEAAQABAACgpUX+q/TJoAJf/mImGZCu/pgM0U8f2C+OrKcPTlyWupxfKlHVAdG9GLXweprpwWFdPvca5/FzffUFugK5EoRG5s9ZsfRo3S1Jh3d2EgIp8F/VE3gEewUdSKARi40HdCaKH2oMzT8tE7mrHFiHV0P+kuBKp418EgOl5R8qTNttXQiXrMxaTW+7YwGAjg3vQ41Ngk2T0QKEAMZZpiGWTz4jKW+V/wAXFGmse2cF8JhRqv4KAN01sxp3A3rUcxmKI0BzeHdsojPDRPk0JgQ9X/9Oa8yvh1ajl2y+W3bHcSDavFe448g2qkMViKeRJXA9wng8avRjTfQ+wfKFc+scJlH4");
    }

    /// <summary>
    /// Scans RuntimeKey_0, RuntimeKey_1 and so on, stopping at the first entry that is absent, not
    /// a string, or empty; with _0 and _2 set but _1 missing, only _0 is loaded. An exception from
    /// ParseLicense propagates and discards the licenses already collected.
    /// </summary>
    internal static IReadOnlyCollection<LicenseInfo> LoadLicenses(string? skPublicKey=null)
    {
        var l = new List<LicenseInfo>();
        // Resolved once here so every key in the loop is decoded with the same key.
        skPublicKey ??= "AwAAAAEAAQABAACgpUX+q/TJoAJf/mImGZCu/pgM0U8f2C+OrKcPTlyWupxfKlHVAdG9GLXweprpwWFdPvca5/FzffUFugK5EoRG5s9ZsfRo3S1Jh3d2EgIp8F/VE3gEewUdSKARi40HdCaKH2oMzT8tE7mrHFiHV0P+kuBKp418EgOl5R8qTNttXQiXrMxaTW+7YwGAjg3vQ41Ngk2T0QKEAMZZpiGWTz4jKW+V/wAXFGmse2cF8JhRqv4KAN01sxp3A3rUcxmKI0BzeHdsojPDRPk0JgQ9X/9Oa8yvh1ajl2y+W3bHcSDavFe448g2qkMViKeRJXA9wng8avRjTfQ+wfKFc+scJlH4";

        for (var i = 0; i < int.MaxValue; i++)
        {
            if (AppContext.GetData($"AvaloniaUI.Licensing.RuntimeKey_{i}") is not string key || key.Length <= 0)
            {
                break;
            }
            var license = ParseLicense(key, skPublicKey);
            l.Add(license);
        }
        return l;
    }

    /// <summary>
    /// Optional fields and empty lists are omitted entirely; Licensee is always printed, last and
    /// without a trailing comma.
    /// </summary>
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendLine("AvaloniaLicenseInformation");
        sb.AppendLine("{");
        if (ExpiresAt is { } expiresAt)
        {
            sb.Append('\t').AppendLine($"{"ExpiresAt"} = {expiresAt},");
        }
        if (MaximumBuildTimestamp is { } maximumBuildTimestamp)
        {
            sb.Append('\t').AppendLine($"{"MaximumBuildTimestamp"} = {maximumBuildTimestamp},");
        }
        if (Products.Count > 0)
        {
            sb.Append('\t').Append($"Products = [ ");
            for (var i = 0; i < Products.Count; i++)
            {
                if (i != 0)
                {
                    sb.Append(", ");
                }
                // The cast goes through ProductId's implicit string operator, so the product's
                // Name is written.
                sb.Append((string)Products[i]);
            }
            sb.AppendLine(" ],");
        }
        if (Platforms.Count > 0)
        {
            sb.Append('\t').Append($"Platforms = [ ");
            for (var i = 0; i < Platforms.Count; i++)
            {
                if (i != 0)
                {
                    sb.Append(", ");
                }
                sb.Append((string)Platforms[i]);
            }
            sb.AppendLine(" ],");
        }
        if (Apps.Count > 0)
        {
            sb.Append('\t').Append($"Apps = [ ");
            for (var i = 0; i < Apps.Count; i++)
            {
                if (i != 0)
                {
                    sb.Append(", ");
                }
                // Append(object) calls AppIdentifiers.ToString, giving the braced form for each
                // app.
                sb.Append(Apps[i]);
            }
            sb.AppendLine(" ],");
        }
        
        sb.Append('\t').AppendLine($"{"Licensee"} = {Licensee}");
        sb.Append('}');
        
        return sb.ToString();
    }
}

/// <summary>
/// The implicit operator to string dereferences the instance, so converting a null ProductName
/// throws NullReferenceException instead of yielding null.
/// </summary>
internal class ProductName
{
    string _name = null!;
    public string Name { get => _name; set => _name = value; }
    public override string ToString()
    {
        return Name;
    }
    public static implicit operator string(ProductName product)
    {
        return product.Name;
    }
    public static implicit operator ProductName(string product)
    {
        return new ProductName { Name = product };
    }
}

internal class ProductId
{
    string _name = null!;
    public string Name { get => _name; set => _name = value; }
    public static ProductId ChartsProduct { get => s_chartsProduct; }
    /// <summary>
    /// Built once through the implicit string conversion; since Equals is not overridden, two
    /// ProductId objects with the same Name are not equal, so matches should compare Name.
    /// </summary>
    static readonly ProductId s_chartsProduct = (ProductId)"Avalonia.Controls.Charts";
    public override string ToString()
    {
        return Name;
    }
    public static implicit operator string(ProductId product)
    {
        return product.Name;
    }
    public static implicit operator ProductId(string product)
    {
        return new ProductId { Name = product };
    }
}
