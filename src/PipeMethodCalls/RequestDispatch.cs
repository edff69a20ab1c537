/*
 * Holds the warning text the server bases attach to their trimming and dynamic-code attributes.
 */
namespace PipeMethodCalls;

internal static class RequestDispatch
{
	public const string NeedsReflection =
		"Requests are dispatched by method name through reflection: GetRuntimeMethods, "
		+ "Type.GetType, MakeGenericMethod and MethodInfo.Invoke.";
}
