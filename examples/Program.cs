// Picks an example by its first argument.
var example = args.Length > 0 ? args[0] : "";
var rest = args.Skip(1).ToArray();

switch (example)
{
    case "chart":
        return ChartExample.Run(rest);
    default:
        Console.WriteLine("Usage: dotnet run --project examples -- <sepa|mail> [arguments]");
        return 1;
}
