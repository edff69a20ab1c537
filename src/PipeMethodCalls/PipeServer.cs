using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Reflection;

namespace PipeMethodCalls;

/// <summary>
/// One listening instance of the named pipe. Once a client connects, its requests run on a
/// handler made by serverImplFactory for this connection alone.
/// </summary>
[RequiresUnreferencedCode(RequestDispatch.NeedsReflection)]
[RequiresDynamicCode(RequestDispatch.NeedsReflection)]
public class PipeServer<THandling> : IPipeServer, IRequestHandler
	where THandling : class
{
	private readonly IPipeSerializer serializer;
	private readonly Func<THandling> serverImplFactory;
	private readonly NamedPipeServerStream pipeStream;
	private readonly PipeStreamWrapper wrapper;
	private THandling? handler;

	public PipeServer(IPipeSerializer serializer, string pipeName, Func<THandling> serverImplFactory)
	{
		this.serializer = serializer;
		this.serverImplFactory = serverImplFactory;
		// Any number of instances may listen under one name at once.
		pipeStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
											   PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
		wrapper = new PipeStreamWrapper(pipeStream);
	}

	public void SetLogger(Action<string> logger) => wrapper.Logger = logger;

	public async Task WaitForConnectionAsync(CancellationToken cancellationToken = default)
	{
		await pipeStream.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
		handler = serverImplFactory();
		wrapper.Start(this);
	}

	public Task WaitForRemotePipeCloseAsync(CancellationToken cancellationToken = default)
	{
		return wrapper.WaitForRemotePipeCloseAsync(cancellationToken);
	}

	/// <summary>
	/// Not awaited, so that the next request can be read while this one runs.
	/// </summary>
	void IRequestHandler.HandleRequest(SerializedPipeRequest request)
	{
		_ = RunRequestAsync(request);
	}

	private async Task RunRequestAsync(SerializedPipeRequest request)
	{
		SerializedPipeResponse response;
		try
		{
			var method = typeof(THandling).GetRuntimeMethods()
				.FirstOrDefault(m => m.Name == request.MethodName && m.GetParameters().Length == request.Arguments.Length)
				?? throw new MissingMethodException(typeof(THandling).FullName, request.MethodName);
			if (method.IsGenericMethodDefinition)
			{
				method = method.MakeGenericMethod(request.GenericArguments.Select(name => Type.GetType(name, true)!).ToArray());
			}
			var parameters = method.GetParameters();
			var arguments = request.Arguments.Select((data, i) => serializer.Deserialize(data, parameters[i].ParameterType)).ToArray();

			var result = method.Invoke(handler, BindingFlags.DoNotWrapExceptions, null, arguments, null);
			if (result is Task task)
			{
				await task.ConfigureAwait(false);
				// Task<TResult> has a Result property, a plain Task none.
				result = method.ReturnType.GetProperty(nameof(Task<object>.Result))?.GetValue(task);
			}
			response = new SerializedPipeResponse(request.CallId, true, "", result == null ? null : serializer.Serialize(result));
		}
		catch (Exception e)
		{
			response = new SerializedPipeResponse(request.CallId, false, e.Message, null);
		}

		try
		{
			await wrapper.SendAsync(response, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception e)
		{
			wrapper.Log($"Response {request.CallId} not sent: {e.Message}");
		}
	}

	public void Dispose()
	{
		wrapper.Dispose();
	}
}
