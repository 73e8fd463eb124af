// Starts the 2Checkout stand-in on 127.0.0.1: MERCHANT_CODE SECRET_KEY SECRET_WORD [PORT].
using TwoCheckoutApi;

if (args.Length is < 3 or > 4)
{
    Console.Error.WriteLine("usage: TwoCheckoutApi MERCHANT_CODE SECRET_KEY SECRET_WORD [PORT]");
    return 2;
}

using var standIn = new TwoCheckoutStandIn(args[0], args[1], args[2]);
var root = standIn.Start(args.Length == 4 ? int.Parse(args[3]) : 5080);
Console.WriteLine($"2Checkout stand-in on {root}: buy links at {root}checkout/buy/, the API at {root}rest/6.0/. Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
return 0;
