/*
 * Serves a named pipe to many clients, accepting one at a time. RunAsync builds a PipeServer,
 * waits for a client, hands the connected instance to a continuation that disposes it when the
 * client closes, then builds the next one. Live instances sit in serverInstances, which the loop,
 * the continuations and Dispose share under a lock; Dispose also cancels the loop.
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
	public abstract class PipeServerBase<T> : IDisposable
		where T : class
	{
		private readonly ILogger errorHandler;
		private HashSet<PipeServer<T>> serverInstances = new();
		private CancellationTokenSource cancellationTokenSource = new();
		private readonly string pipeServerName;
		private readonly Func<T> serverImplFactory;
		private readonly IMessageSerializer serializer;

		public PipeServerBase(string pipeServerName,
							  Func<T> serverImplFactory,
							  IMessageSerializer serializer,
							  ILogger errorHandler)
		{
			this.errorHandler = errorHandler;
			this.pipeServerName = pipeServerName;
			this.serverImplFactory = serverImplFactory;
			this.serializer = serializer;
		}

		public async Task RunAsync(CancellationToken cancellationToken = default)
		{
			if (disposedValue)
				throw new ObjectDisposedException(this.GetType().Name);

			if (isRunning)
				throw new InvalidOperationException("Server is already running");

			// Either Dispose, through the internal source, or the caller's token stops the loop.
			using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
				cancellationTokenSource.Token,
				cancellationToken);
			cancellationToken = linkedTokenSource.Token;

			try
			{
				while (cancellationToken.IsCancellationRequested == false)
				{
					isRunning = true;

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

							// A cancellation that lands just as a client connects is thrown here,
							// so the catch disposes that instance rather than handing it off.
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
						// Other failures are logged and the loop builds a fresh instance;
						// cancellation was swallowed above and ends the loop at the next condition
						// check.
						errorHandler.LogError(e);
					}
				}
			}
			finally
			{
				isRunning = false;
			}
		}

		#region IDisposable support
		private bool disposedValue = false; // To detect redundant calls
		private bool isRunning;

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

		// This code added to correctly implement the disposable pattern.
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
		}
		#endregion
	}
}
