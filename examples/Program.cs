// Picks an example by its first argument.
var example = args.Length > 0 ? args[0] : "";
// Skip keeps every argument after the example name and yields an empty array when there is none.
var rest = args.Skip(1).ToArray();

switch (example)
{
    case "sepa":
        return SepaExample.Run(rest);
    case "mail":
        return MailExample.Run(rest);
    // With any count other than three arguments, "client" matches no case and falls through to the
    // usage message with exit code 1.
    case "client" when rest.Length == 3:
        return ClientExample.Run(rest[0], rest[1], rest[2]);
    case "invoice":
        return InvoiceExample.Run(rest);
    case "chart":
        return ChartExample.Run(rest);
    default:
        Console.WriteLine("Usage: dotnet run --project examples -- <sepa|mail|client|invoice|chart> [arguments]");
        return 1;
}
