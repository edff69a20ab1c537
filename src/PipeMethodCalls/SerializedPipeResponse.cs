namespace PipeMethodCalls;

/// <summary>
/// The answer to the request with the same call id: the serialized result, or null for void, Task
/// and null results; a failed call carries the exception's message instead.
/// </summary>
internal record SerializedPipeResponse(long CallId, bool Succeeded, string Error, byte[]? Data)
	: IMessage;
