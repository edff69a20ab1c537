/*
 * Greets each command-line name through a pipe server and a client in one process. The server
 * starts listening, the client connects and sends one call per name in order, and each reply is
 * printed. Then the client and the server are disposed.
 */
using Google.Protobuf.WellKnownTypes;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Ipc;

if (args.Length == 0)
{
	Console.WriteLine("Usage: dotnet run --project examples/Greeter -- <name> [<name> ...]");
	return;
}

// UserPipeNameProvider needs Windows, so the example listens under a fixed name.
const string pipeName = "QuareFen.Greeter.Example";
var server = new GreeterServer(pipeName);
// RunAsync is not awaited here, so the client can connect while the server listens.
var run = server.RunAsync();

using (var client = new GreeterClient(pipeName))
{
	await client.ConnectAsync();
	foreach (var name in args)
	{
		Console.WriteLine((await client.GreetAsync(name)).Value);
	}
}

server.Dispose();
// Disposing the server first is what lets the run task complete, as the tests' disposal case
// shows.
await run;

public interface IGreeter
{
	Task<StringValue> GreetAsync(StringValue name);
}

public class Greeter : IGreeter
{
	/// <summary>
	/// For the name "World" the reply's Value is "Hello, World!".
	/// </summary>
	public Task<StringValue> GreetAsync(StringValue name) =>
		Task.FromResult(new StringValue { Value = $"Hello, {name.Value}!" });
}

public class GreeterServer : PooledPipeServerBase<IGreeter>
{
	public GreeterServer(string pipeName)
		: base(pipeName, () => new Greeter(), new ProtobufMessageSerializer<StringValue>(StringValue.Parser),
			   new ConsoleLogger(), serverCount: 2)
	{
	}
}

public class GreeterClient : PipeClientBase<IGreeter>
{
	public GreeterClient(string pipeName)
		: base(pipeName, new ProtobufMessageSerializer<StringValue>(StringValue.Parser), connectTimeout: 1000)
	{
	}

	public Task<StringValue> GreetAsync(string name) =>
		InvokeAsync(greeter => greeter.GreetAsync(new StringValue { Value = name }));
}

public class ConsoleLogger : ILogger
{
	/// <summary>
	/// Only the exception's message is written, to standard error.
	/// </summary>
	public void LogError(Exception exception) => Console.Error.WriteLine(exception.Message);
}
