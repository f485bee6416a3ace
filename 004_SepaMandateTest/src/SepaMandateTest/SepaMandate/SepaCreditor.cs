/*
 * Plain data holder with four settable string properties, each starting empty rather than null.
 */
namespace SepaMandate;

public class SepaCreditor
{
    public string CreditorName { get; set; } = string.Empty;
    public string CreditorIban { get; set; } = string.Empty;
    public string CreditorBic { get; set; } = string.Empty;
    public string CreditorId { get; set; } = string.Empty;
}
