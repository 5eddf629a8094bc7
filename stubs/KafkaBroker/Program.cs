// Stand-in for a Kafka broker, for running and testing this library on a machine without Kafka.
// dotnet run --project stubs/KafkaBroker [-- --port N]   (default 9092, 0 = a free port)
using KafkaBrokerStandIn;

var port = 9092;
var portIndex = Array.IndexOf(args, "--port");
if (portIndex >= 0 && portIndex + 1 < args.Length) port = int.Parse(args[portIndex + 1]);

using var broker = new KafkaBroker();
using var stopped = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.Set();
};

Console.WriteLine($"listening on 127.0.0.1:{broker.Start(port)}");
stopped.Wait();
