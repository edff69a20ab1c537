namespace PipeMethodCalls;

/// <summary>
/// A call as it crosses the pipe: the method's name, its generic arguments as assembly-qualified
/// type names, and each argument already serialized.
/// </summary>
internal record SerializedPipeRequest(long CallId, string MethodName, string[] GenericArguments, byte[][] Arguments)
	: IMessage;
