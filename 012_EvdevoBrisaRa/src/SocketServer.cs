using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Evdevo.BrisaRa
{
	public abstract class SocketServer : NetworkServiceAppDomainRoot
	{
		private List<Socket> listenerSockets;
		private SocketAsyncExecutorPool[] executorPools;

		/// <summary>
		/// Creates one pool of 128 executors per buffer size. The index of the size becomes the
		/// pool index used by BorrowExecutor and ReturnExecutor.
		/// </summary>
		protected SocketServer(params int[] executorPoolBufferSizes)
		{
			this.executorPools = executorPoolBufferSizes.Select(s => new SocketAsyncExecutorPool(128, s)).ToArray();
			this.listenerSockets = new List<Socket>();
		}

		protected void Startup(IEnumerable<IPEndPoint> listenEndPoints)
		{
			foreach (var listenEndPoint in listenEndPoints)
			{
				Socket listenerSocket = new Socket(listenEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
				{
					NoDelay = true
				};

				try
				{
					listenerSocket.Bind(listenEndPoint);
					// Int32.MaxValue asks for the largest backlog the OS allows.
					listenerSocket.Listen(Int32.MaxValue);

					byte[] acceptBuffer = Singleton<ServerToolkit>.Instance.CreateDummyAcceptBufferIfNeeded(listenerSocket);

					for (int i = 0; i < 1; i++)
					{
						var acceptExecutor = new SocketAsyncExecutor(acceptBuffer, 0, acceptBuffer == null ? 0 : acceptBuffer.Length);
						this.StartAsyncSocketLoop(listenerSocket, SocketAsyncOperation.Accept, acceptExecutor, delegate
						{
							if (acceptExecutor.SocketError == SocketError.Success && acceptExecutor.AcceptSocket != null)
								this.ProcessAcceptedSocket(acceptExecutor.AcceptSocket);

							// Accepting continues after any error except OperationAborted, which
							// happens when the listener is disposed during Shutdown.
							return acceptExecutor.SocketError != SocketError.OperationAborted;
						});
					}

					listenerSockets.Add(listenerSocket);
				}
				catch (Exception ex)
				{
					listenerSocket.DisposeQuietly();

					throw new InvalidOperationException("Unable to listen on end point: " + listenEndPoint, ex);
				}
			}
		}

		public override void Shutdown()
		{
			base.Shutdown();

			foreach (Socket listenerSocket in listenerSockets)
				listenerSocket.DisposeQuietly();

			listenerSockets.Clear();

			// Closes sockets still held by executors so pending operations end.
			foreach (var executorPool in executorPools)
				foreach (Socket socket in executorPool.GetAllItems().Select(sae => sae.CurrentSocket).Where(rc => rc != null))
					socket.ShutdownAndDisposeQuietly();
		}

		protected SocketAsyncExecutor BorrowExecutor(int executorPoolIndex)
		{
			return executorPools[executorPoolIndex].Borrow();
		}

		protected void ReturnExecutor(SocketAsyncExecutor executor, int executorPoolIndex)
		{
			// Resetting before Return keeps later borrowers from seeing a stale socket or state.
			executor.Reset();

			executorPools[executorPoolIndex].Return(executor);
		}

		protected abstract void ProcessAcceptedSocket(Socket acceptedSocket);

		/// <summary>
		/// A synchronous completion runs the handler inline and loops, while an asynchronous one
		/// re-enters through the callback. This keeps a run of synchronous completions from growing
		/// the stack. The handler returning false stops the loop.
		/// </summary>
		protected void StartAsyncSocketLoop(Socket socket, SocketAsyncOperation operation, Func<SocketAsyncExecutor> executorGetter, Func<SocketAsyncExecutor, bool> handler)
		{
			bool start;
			SocketAsyncExecutor executor;
			do
			{
				executor = executorGetter();

				start = executor.InvokeSocketAsync(socket, operation,
					() =>
					{
						if (handler(executor))
							this.StartAsyncSocketLoop(socket, operation, executorGetter, handler);
					});
			} while (!start && handler(executor));
		}

		protected void StartAsyncSocketLoop(Socket socket, SocketAsyncOperation operation, SocketAsyncExecutor executor, Func<bool> handler)
		{
			bool start;
			do
			{
				start = executor.InvokeSocketAsync(socket, operation, () => { if (handler()) this.StartAsyncSocketLoop(socket, operation, executor, handler); });
			} while (!start && handler());
		}

		protected void InvokeSocketAsyncOrSync(Socket socket, SocketAsyncOperation operation, SocketAsyncExecutor executor, Proc handler)
		{
			// If the operation completed synchronously, the callback is not raised, so the handler
			// has to be called directly.
			bool begin = executor.InvokeSocketAsync(socket, operation, handler);

			if (!begin)
				handler();
		}
	}
}
