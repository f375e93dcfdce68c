// The point-of-sale program's part: dotnet run --project example -- <port> <apiKey> <amount>
using System;
using System.Globalization;
using E_Payments;
using PosManager;

// Reads port, API key and amount from the command line, checks that the GdoPay service answers,
// then makes one payment and prints its outcome and receipt lines.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: example <port> <apiKey> <amount>");
    return 2;
}
// InvariantCulture makes a dot the decimal separator whatever the machine's locale.
var amount = double.Parse(args[2], CultureInfo.InvariantCulture);
IPos pos = new GdoPayConnector(args[1], int.Parse(args[0]), "01");
if (!pos.Init())
{
    Console.WriteLine("The GdoPay service is not reachable.");
    return 1;
}
var (approved, receipt) = await pos.PaymentRequest(false, amount, "01");
Console.WriteLine(approved ? "Payment approved." : "Payment not approved.");
foreach (var line in receipt)
{
    Console.WriteLine(line);
}
return 0;
