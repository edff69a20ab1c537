/*
 * Server contract: set a logger, await a client connection, then await its close.
 */
namespace PipeMethodCalls;

public interface IPipeServer : IDisposable
{
	void SetLogger(Action<string> logger);
	Task WaitForConnectionAsync(CancellationToken cancellationToken = default);
	Task WaitForRemotePipeCloseAsync(CancellationToken cancellationToken = default);
}
