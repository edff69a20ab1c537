/*
 * Serves a named pipe like PipeServerBase, but keeps serverCount instances waiting for connections
 * at once, one per accept loop. RunAsync starts all loops on the same linked token and completes
 * once every loop has exited. Each loop builds a PipeServer, waits for a client, hands it to a
 * continuation that disposes it on close, and repeats. All loops share serverInstances under its
 * lock, and Dispose cancels them and disposes every tracked instance.
 */
using QuareFen.Core.Contracts.Interfaces;
using PipeMethodCalls;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.Ipc
{
	[RequiresUnreferencedCode(RequestDispatch.NeedsReflection)]
	[RequiresDynamicCode(RequestDispatch.NeedsReflection)]
	public abstract class PooledPipeServerBase<T> : IDisposable
		where T : class
	{
		private readonly ILogger errorHandler;
		private readonly string pipeServerName;
		private readonly Func<T> serverImplFactory;
		private readonly IMessageSerializer serializer;
		private readonly int serverCount;

		private HashSet<PipeServer<T>> serverInstances = new();
		private CancellationTokenSource cancellationTokenSource = new();
		private bool isRunning;

		public PooledPipeServerBase(string pipeServerName,
							  Func<T> serverImplFactory,
							  IMessageSerializer serializer,
							  ILogger errorHandler,
							  int serverCount)
		{
			// Fewer than one loop would accept nothing, so for example a serverCount of 0 throws
			// here.
			if (serverCount < 1)
				throw new ArgumentOutOfRangeException(nameof(serverCount), "At least one pipe server is required");

			this.errorHandler = errorHandler;
			this.pipeServerName = pipeServerName;
			this.serverImplFactory = serverImplFactory;
			this.serializer = serializer;
			this.serverCount = serverCount;
		}

		public async Task RunAsync(CancellationToken cancellationToken = default)
		{
			if (disposedValue)
				throw new ObjectDisposedException(this.GetType().Name);

			if (isRunning)
				throw new InvalidOperationException("Server is already running");

			using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
				cancellationTokenSource.Token,
				cancellationToken);
			cancellationToken = linkedTokenSource.Token;

			try
			{
				isRunning = true;
				var acceptLoops = new List<Task>(serverCount);
				// For example, a serverCount of 4 starts four loops, so four instances wait for
				// clients at once.
				for (int i = 0; i < serverCount; i++)
					acceptLoops.Add(AcceptLoopAsync(cancellationToken));

				// The loops swallow cancellation and log other errors, so this await does not
				// fault from those; it ends after each loop sees the cancelled token.
				await Task.WhenAll(acceptLoops).ConfigureAwait(false);
			}
			finally
			{
				isRunning = false;
			}
		}

		private async Task AcceptLoopAsync(CancellationToken cancellationToken)
		{
			while (cancellationToken.IsCancellationRequested == false)
			{
				try
				{
					PipeServer<T> pipeServer = new PipeServer<T>(
						serializer: (IPipeSerializer)serializer,
						pipeName: pipeServerName,
						serverImplFactory: serverImplFactory);

					lock (serverInstances)
						serverInstances.Add(pipeServer);

					try
					{
						await pipeServer.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);

						// A cancellation that lands just as a client connects is thrown here, so
						// the catch disposes that instance instead of handing it off.
						cancellationToken.ThrowIfCancellationRequested();

						#pragma warning disable CS4014
						pipeServer
							.WaitForRemotePipeCloseAsync(cancellationToken)
							.ContinueWith(t =>
							{
								lock (serverInstances)
									serverInstances.Remove(pipeServer);
								pipeServer.Dispose();
							});
						#pragma warning restore CS4014
					}
					catch (Exception)
					{
						lock (serverInstances)
							serverInstances.Remove(pipeServer);
						pipeServer.Dispose();

						throw;
					}
				}
				catch (OperationCanceledException) { }
				catch (Exception e)
				{
					// A logged error does not stop this loop; it builds a new instance on the next
					// pass.
					errorHandler.LogError(e);
				}
			}
		}

		#region IDisposable support
		private bool disposedValue = false;

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					cancellationTokenSource?.Cancel();
					cancellationTokenSource?.Dispose();

					lock (serverInstances)
					{
						foreach (var pipeServer in serverInstances)
							pipeServer.Dispose();
					}
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
		#endregion
	}
}
