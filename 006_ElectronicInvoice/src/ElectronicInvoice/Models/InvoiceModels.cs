namespace ElectronicInvoice.Models;

public enum InvoiceTaxType
{
    Standard,
    TaxExempt,
    SmallBusiness,
    ReverseCharge,
    IntraCommunitySupply
}
