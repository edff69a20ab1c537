using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq.Expressions;

namespace PipeMethodCalls;

/// <summary>
/// Calls methods of TRequesting on the server at the other end of the named pipe. The client is
/// its own Invoker, so the InvokeAsync forms can be called on it directly too.
/// </summary>
public class PipeClient<TRequesting> : IPipeClient<TRequesting>, IPipeInvoker<TRequesting>, IResponseHandler, IDisposable
	where TRequesting : class
{
	private readonly IPipeSerializer serializer;
	private readonly NamedPipeClientStream pipeStream;
	private readonly PipeStreamWrapper wrapper;
	private readonly ConcurrentDictionary<long, TaskCompletionSource<SerializedPipeResponse>> pendingCalls = new();
	private long lastCallId;

	public PipeClient(IPipeSerializer serializer, string pipeName)
	{
		this.serializer = serializer;
		pipeStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
		wrapper = new PipeStreamWrapper(pipeStream);
	}

	public PipeState State => wrapper.State;

	public IPipeInvoker<TRequesting> Invoker => this;

	public void SetLogger(Action<string> logger) => wrapper.Logger = logger;

	public Task ConnectAsync(CancellationToken cancellationToken = default)
	{
		return ConnectAsync(Timeout.Infinite, cancellationToken);
	}

	/// <summary>
	/// Throws TimeoutException when no server answers within timeout milliseconds.
	/// </summary>
	public async Task ConnectAsync(int timeout, CancellationToken cancellationToken = default)
	{
		await pipeStream.ConnectAsync(timeout, cancellationToken).ConfigureAwait(false);
		wrapper.Start(this);
	}

	public Task WaitForRemotePipeCloseAsync(CancellationToken cancellationToken = default)
	{
		return wrapper.WaitForRemotePipeCloseAsync(cancellationToken);
	}

	public Task InvokeAsync(Expression<Action<TRequesting>> expression, CancellationToken cancellationToken = default)
	{
		return InvokeCoreAsync(expression, null, cancellationToken);
	}

	public Task InvokeAsync(Expression<Func<TRequesting, Task>> expression, CancellationToken cancellationToken = default)
	{
		return InvokeCoreAsync(expression, null, cancellationToken);
	}

	public async Task<TResult> InvokeAsync<TResult>(Expression<Func<TRequesting, Task<TResult>>> expression, CancellationToken cancellationToken = default)
	{
		return (TResult)(await InvokeCoreAsync(expression, typeof(TResult), cancellationToken).ConfigureAwait(false))!;
	}

	public async Task<TResult> InvokeAsync<TResult>(Expression<Func<TRequesting, TResult>> expression, CancellationToken cancellationToken = default)
	{
		return (TResult)(await InvokeCoreAsync(expression, typeof(TResult), cancellationToken).ConfigureAwait(false))!;
	}

	/// <summary>
	/// Sends the expression's method call and waits for the response with the same call id. The
	/// result is deserialized as resultType; with no resultType, or no data, it is null.
	/// </summary>
	private async Task<object?> InvokeCoreAsync(LambdaExpression expression, Type? resultType, CancellationToken cancellationToken)
	{
		var call = (MethodCallExpression)expression.Body;
		var request = new SerializedPipeRequest(
			Interlocked.Increment(ref lastCallId),
			call.Method.Name,
			call.Method.GetGenericArguments().Select(type => type.AssemblyQualifiedName!).ToArray(),
			call.Arguments.Select(argument => serializer.Serialize(Expression.Lambda(argument).Compile().DynamicInvoke()!)).ToArray());

		var response = new TaskCompletionSource<SerializedPipeResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
		pendingCalls[request.CallId] = response;
		try
		{
			await wrapper.SendAsync(request, cancellationToken).ConfigureAwait(false);
			// The message loop ends when the pipe closes, so a call still waiting fails then.
			var first = await Task.WhenAny(response.Task, wrapper.WaitForRemotePipeCloseAsync()).WaitAsync(cancellationToken).ConfigureAwait(false);
			if (first != response.Task)
			{
				throw new IOException("The pipe closed before the call was answered");
			}
		}
		finally
		{
			pendingCalls.TryRemove(request.CallId, out _);
		}

		var result = await response.Task.ConfigureAwait(false);
		if (!result.Succeeded)
		{
			throw new InvalidOperationException(result.Error);
		}
		return resultType == null || result.Data == null ? null : serializer.Deserialize(result.Data, resultType);
	}

	void IResponseHandler.HandleResponse(SerializedPipeResponse response)
	{
		if (pendingCalls.TryGetValue(response.CallId, out var call))
		{
			call.TrySetResult(response);
		}
	}

	public void Dispose()
	{
		wrapper.Dispose();
	}
}
