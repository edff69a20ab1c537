using System.IO.Pipes;
using System.Net.Sockets;

namespace PipeMethodCalls;

/// <summary>
/// The part that client and server share: it frames messages on the pipe, reads them in a loop
/// and keeps the pipe's state. A frame is its length, then the message type, the call id and the
/// message's own fields.
/// </summary>
internal class PipeStreamWrapper : IDisposable
{
	private readonly PipeStream stream;
	private readonly SemaphoreSlim writeLock = new(1, 1);
	private Task messageLoop = Task.CompletedTask;

	public PipeStreamWrapper(PipeStream stream)
	{
		this.stream = stream;
	}

	public PipeState State { get; private set; } = PipeState.NotOpened;

	public Action<string>? Logger { get; set; }

	public void Log(string message) => Logger?.Invoke(message);

	/// <summary>
	/// Called once the stream is connected. Requests go to the handler as IRequestHandler,
	/// responses as IResponseHandler.
	/// </summary>
	public void Start(object handler)
	{
		State = PipeState.Connected;
		Log("Connected");
		messageLoop = ReadMessagesAsync(handler);
	}

	/// <summary>
	/// Completes when the message loop ends, that is when either end closes the pipe.
	/// </summary>
	public Task WaitForRemotePipeCloseAsync(CancellationToken cancellationToken = default)
	{
		return messageLoop.WaitAsync(cancellationToken);
	}

	public async Task SendAsync(IMessage message, CancellationToken cancellationToken)
	{
		var buffer = new MemoryStream();
		var writer = new BinaryWriter(buffer);
		writer.Write(0);
		writer.Write((byte)(message is SerializedPipeRequest ? MessageType.Request : MessageType.Response));
		writer.Write(message.CallId);
		if (message is SerializedPipeRequest request)
		{
			writer.Write(request.MethodName);
			writer.Write(request.GenericArguments.Length);
			Array.ForEach(request.GenericArguments, writer.Write);
			writer.Write(request.Arguments.Length);
			Array.ForEach(request.Arguments, WriteBytes);
		}
		else if (message is SerializedPipeResponse response)
		{
			writer.Write(response.Succeeded);
			writer.Write(response.Error);
			WriteBytes(response.Data);
		}
		// The length written first counts what follows it.
		buffer.Position = 0;
		writer.Write((int)buffer.Length - sizeof(int));

		Log($"Sending {message}");
		await writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			await stream.WriteAsync(buffer.GetBuffer().AsMemory(0, (int)buffer.Length), cancellationToken).ConfigureAwait(false);
		}
		catch (IOException)
		{
			State = PipeState.Faulted;
			throw;
		}
		finally
		{
			writeLock.Release();
		}

		// Null is written as length -1, so that it reads back as null rather than empty.
		void WriteBytes(byte[]? data)
		{
			writer.Write(data?.Length ?? -1);
			writer.Write(data ?? []);
		}
	}

	private async Task ReadMessagesAsync(object handler)
	{
		var length = new byte[sizeof(int)];
		try
		{
			// Fewer bytes than a length means the other end has closed the pipe.
			while (await stream.ReadAtLeastAsync(length, length.Length, throwOnEndOfStream: false).ConfigureAwait(false) == length.Length)
			{
				var frame = new byte[BitConverter.ToInt32(length)];
				await stream.ReadExactlyAsync(frame).ConfigureAwait(false);
				var reader = new BinaryReader(new MemoryStream(frame));
				if ((MessageType)reader.ReadByte() == MessageType.Request)
				{
					var request = new SerializedPipeRequest(
						reader.ReadInt64(),
						reader.ReadString(),
						Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadString()).ToArray(),
						Enumerable.Range(0, reader.ReadInt32()).Select(_ => ReadBytes(reader)!).ToArray());
					Log($"Received {request}");
					((IRequestHandler)handler).HandleRequest(request);
				}
				else
				{
					var response = new SerializedPipeResponse(reader.ReadInt64(), reader.ReadBoolean(), reader.ReadString(), ReadBytes(reader));
					Log($"Received {response}");
					((IResponseHandler)handler).HandleResponse(response);
				}
			}
			State = PipeState.Closed;
		}
		catch (Exception e)
		{
			// A pipe that was disposed here reads as closed, not faulted. So does a reset: on Unix the
			// pipe is a socket, and the other end closing with data still unread arrives as one.
			if (State == PipeState.Connected)
			{
				State = e.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionReset }
					? PipeState.Closed
					: PipeState.Faulted;
			}
			Log($"Reading failed: {e.Message}");
		}
		Log("Closed");
	}

	private static byte[]? ReadBytes(BinaryReader reader)
	{
		int count = reader.ReadInt32();
		return count < 0 ? null : reader.ReadBytes(count);
	}

	public void Dispose()
	{
		State = PipeState.Closed;
		stream.Dispose();
	}
}
