/*
 * Tests the pipe layer end to end. A client base makes calls against IService, and a server base
 * dispatches them by name and argument count to a Service handler. The tests cover each call form,
 * errors and cancellation, connect failures, a pooled server with two clients, and disposal. A
 * last test runs the raw PipeClient and PipeServer and checks the lines they log.
 */
using Google.Protobuf.WellKnownTypes;
using QuareFen.Core.Contracts.Interfaces;
using PipeMethodCalls;
using Xunit;

namespace QuareFen.Ipc.Tests;

/// <summary>
/// Covers each call shape: void, Task, Task&lt;TResult&gt;, a plain result and a generic method.
/// Missing has no counterpart in Service, so its call fails on the server.
/// </summary>
public interface IService
{
	void Store(StringValue value);
	Task Append(StringValue value);
	Task<StringValue> Read();
	StringValue Upper(StringValue value);
	Task<TMessage> Echo<TMessage>(TMessage value);
	Task<StringValue> Fail(StringValue value);
	Task Hang();
	Task Missing();
}

/// <summary>
/// Requests are dispatched by name, so the handler need not implement IService; it lacks Missing
/// on purpose.
/// </summary>
public class Service
{
	/// <summary>
	/// A Service is made per connection, so stored is per connection too, which the pooled test
	/// relies on.
	/// </summary>
	private string stored = "";

	public void Store(StringValue value) => stored = value.Value;
	public async Task Append(StringValue value)
	{
		// Yielding makes Append finish asynchronously, so the server must await the returned task
		// before it answers.
		await Task.Yield();
		stored += value.Value;
	}
	public Task<StringValue> Read() => Task.FromResult(new StringValue { Value = stored });
	public StringValue Upper(StringValue value) => new() { Value = value.Value.ToUpperInvariant() };
	/// <summary>
	/// The server rebuilds Echo&lt;StringValue&gt; from the assembly-qualified type name that the
	/// request carries.
	/// </summary>
	public Task<TMessage> Echo<TMessage>(TMessage value) => Task.FromResult(value);
	/// <summary>
	/// Throws before returning a task. Because the server invokes with DoNotWrapExceptions, "bad "
	/// plus the value travels back as the error text.
	/// </summary>
	public Task<StringValue> Fail(StringValue value) => throw new ArgumentException("bad " + value.Value);
	/// <summary>
	/// Never completes, so its call stays pending until the caller cancels or the pipe closes.
	/// </summary>
	public Task Hang() => Task.Delay(Timeout.Infinite);
}

public class ServiceClient : PipeClientBase<IService>
{
	public ServiceClient(string pipeName)
		: base(pipeName, new ProtobufMessageSerializer<StringValue>(StringValue.Parser), 1000)
	{
	}

	public Task Store(string value) => InvokeAsync(s => s.Store(new StringValue { Value = value }));
	public Task Append(string value) => InvokeAsync(s => s.Append(new StringValue { Value = value }));
	public Task<StringValue> Read() => InvokeAsync(s => s.Read());
	public Task<StringValue> Upper(string value) => InvokeAsync(s => s.Upper(new StringValue { Value = value }));
	public Task<StringValue> Echo(string value) => InvokeAsync(s => s.Echo(new StringValue { Value = value }));
	public Task<StringValue> Fail(string value) => InvokeAsync(s => s.Fail(new StringValue { Value = value }));
	public Task Hang(CancellationToken cancellationToken = default) => InvokeAsync(s => s.Hang(), cancellationToken);
	public Task Missing() => InvokeAsync(s => s.Missing());
}

public class NoLogger : ILogger
{
	public void LogError(Exception exception)
	{
	}
}

public class ServiceServer : PipeServerBase<Service>
{
	public ServiceServer(string pipeName)
		: base(pipeName, () => new Service(), new ProtobufMessageSerializer<StringValue>(StringValue.Parser), new NoLogger())
	{
	}
}

public class PooledServiceServer : PooledPipeServerBase<Service>
{
	public PooledServiceServer(string pipeName, int serverCount)
		: base(pipeName, () => new Service(), new ProtobufMessageSerializer<StringValue>(StringValue.Parser), new NoLogger(), serverCount)
	{
	}
}

public class IpcTests
{
	/// <summary>
	/// xUnit makes a new instance for each test, so every test listens under a pipe name of its
	/// own.
	/// </summary>
	private readonly string pipeName = Guid.NewGuid().ToString("N");

	[Fact]
	public void SerializerRoundTripsAMessage()
	{
		var serializer = new ProtobufMessageSerializer<StringValue>(StringValue.Parser);
		var message = new StringValue { Value = "round trip" };

		Assert.Equal(message, serializer.Deserialize(serializer.Serialize(message), typeof(StringValue)));
	}

	[Fact]
	public async Task EachCallFormReturnsTheHandlersResult()
	{
		using var server = new ServiceServer(pipeName);
		_ = server.RunAsync();
		using var client = new ServiceClient(pipeName);
		await client.ConnectAsync();

		await client.Store("a");
		await client.Append("b");
		// Store sets "a", then Append adds "b"; each is awaited before the next, so Read returns
		// "ab".
		Assert.Equal("ab", (await client.Read()).Value);
		Assert.Equal("UP", (await client.Upper("up")).Value);
		Assert.Equal("echo", (await client.Echo("echo")).Value);
	}

	[Fact]
	public async Task FailedCallsReachTheCaller()
	{
		using var server = new ServiceServer(pipeName);
		_ = server.RunAsync();
		using var client = new ServiceClient(pipeName);
		// Before ConnectAsync, a call fails with InvalidOperationException, not IpcException.
		await Assert.ThrowsAsync<InvalidOperationException>(() => client.Read());
		await client.ConnectAsync();

		// Fail("input") throws "bad " + "input", and that message becomes the IpcException's
		// message.
		Assert.Equal("bad input", (await Assert.ThrowsAsync<IpcException>(() => client.Fail("input"))).Message);
		Assert.Contains("Missing", (await Assert.ThrowsAsync<IpcException>(client.Missing)).Message);

		// A call in flight holds up no other, and cancelling it ends only its own wait.
		using var cancel = new CancellationTokenSource();
		// Hang is left unawaited. Echo is still answered, because the server starts each request
		// without awaiting the one before.
		var hanging = client.Hang(cancel.Token);
		Assert.Equal("ok", (await client.Echo("ok")).Value);
		cancel.Cancel();
		// Cancelling ends the client's wait, and the resulting OperationCanceledException arrives
		// as the IpcException's inner exception.
		Assert.IsAssignableFrom<OperationCanceledException>((await Assert.ThrowsAsync<IpcException>(() => hanging)).InnerException);
	}

	[Fact]
	public async Task ConnectWithoutServerFailsAndCanBeRetried()
	{
		using var client = new ServiceClient(pipeName);
		// With no server listening, the connect times out and the state stays NotOpened. That lets
		// the same client connect once a server runs.
		await Assert.ThrowsAsync<TimeoutException>(() => client.ConnectAsync());
		Assert.Equal(PipeState.NotOpened, client.PipeState);

		using var server = new ServiceServer(pipeName);
		_ = server.RunAsync();
		await client.ConnectAsync();
		Assert.Equal(PipeState.Connected, client.PipeState);

		// When the pipe client can't be made, ConnectAsync throws that error, not a NullReferenceException.
		using var unnamed = new ServiceClient("");
		await Assert.ThrowsAsync<ArgumentException>(() => unnamed.ConnectAsync());
	}

	[Fact]
	public async Task PooledServerAnswersClientsConnectedAtOnce()
	{
		// A count of 0 is rejected at construction, yet a count of 1 still accepts two clients at
		// once.
		Assert.Throws<ArgumentOutOfRangeException>(() => new PooledServiceServer(pipeName, 0));
		using var server = new PooledServiceServer(pipeName, 1);
		_ = server.RunAsync();
		using var first = new ServiceClient(pipeName);
		using var second = new ServiceClient(pipeName);
		await first.ConnectAsync();
		await second.ConnectAsync();

		// Each connection has a handler of its own.
		await first.Store("first");
		await second.Store("second");
		// Each connection has its own Service, so the second client's Store does not overwrite
		// "first".
		Assert.Equal("first", (await first.Read()).Value);
		Assert.Equal("second", (await second.Read()).Value);
	}

	[Fact]
	public async Task DisposingTheServerEndsRunAndClosesTheClient()
	{
		var server = new ServiceServer(pipeName);
		var run = server.RunAsync();
		using var client = new ServiceClient(pipeName);
		await client.ConnectAsync();
		// Hang keeps a call pending, so that the closing of the pipe, not an answer, ends it.
		var waiting = client.Hang();

		server.Dispose();
		// Five-second limits make a run or call that never ends fail the test instead of hanging
		// it.
		await run.WaitAsync(TimeSpan.FromSeconds(5));
		await Assert.ThrowsAsync<IpcException>(() => waiting.WaitAsync(TimeSpan.FromSeconds(5)));
		// The client ends Closed rather than Faulted, because the server closed the pipe.
		Assert.Equal(PipeState.Closed, client.PipeState);
	}

	[Fact]
	public async Task PipeLayerReportsToItsLoggerAndSeesTheRemoteClose()
	{
		var serializer = new ProtobufMessageSerializer<StringValue>(StringValue.Parser);
		var serverLines = new List<string>();
		// Runs PipeServer and PipeClient directly, without the bases, to see what
		// PipeStreamWrapper logs.
		using var server = new PipeServer<Service>(serializer, pipeName, () => new Service());
		// Server lines come from the read loop and from separate request tasks, so the list is
		// locked.
		server.SetLogger(line => { lock (serverLines) serverLines.Add(line); });
		// Started before the client connects and awaited after, since each side waits for the
		// other.
		var connected = server.WaitForConnectionAsync();
		var clientLines = new List<string>();
		IPipeClient<IService> client = new PipeClient<IService>(serializer, pipeName);
		client.SetLogger(clientLines.Add);
		await client.ConnectAsync();
		await connected;

		Assert.Equal("X", (await client.Invoker.InvokeAsync(s => s.Upper(new StringValue { Value = "x" }))).Value);
		// Only the first word of each line is compared, because the rest holds the message's text.
		Assert.Equal(["Connected", "Sending", "Received"], clientLines.Select(line => line.Split(' ')[0]));
		((IDisposable)client).Dispose();
		// Disposing the client ends the server's read loop, and that loop's end is what this waits
		// on.
		await server.WaitForRemotePipeCloseAsync().WaitAsync(TimeSpan.FromSeconds(5));

		// "Closed" comes last, because the response was sent before the client disposed its end.
		lock (serverLines)
			Assert.Equal(["Connected", "Received", "Sending", "Closed"], serverLines.Select(line => line.Split(' ')[0]));
	}
}
