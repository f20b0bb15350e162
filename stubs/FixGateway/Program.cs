// Stand-in for the broker's FIX gateway: starts it on the given loopback ports until Ctrl+C.
using FixGateway;

var ports = args.Length > 0 ? args.Select(int.Parse).ToArray() : [5441, 5442, 5201, 5202, 9401, 9403];
using var gw = new Gateway(ports);
Console.WriteLine($"FixGateway (stand-in) on 127.0.0.1: {string.Join(", ", gw.Ports)}");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.TrySetResult();
await done.Task;
