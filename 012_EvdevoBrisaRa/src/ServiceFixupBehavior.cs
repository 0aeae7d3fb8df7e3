using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Makes the session manager's host and the channels that call it safe for first calls that
    /// come at once, which Mono's WCF is not: its data contract formatter fills its serializer
    /// cache without a lock, and it opens a singleton's instance context on the first call without
    /// one. Either way a reply is then never sent and the caller waits out its timeout. So one
    /// message at a time goes through each operation's formatter (its body, written lazily, is
    /// buffered under the lock too), and the singleton's instance context is opened before any
    /// call. Mono also makes a singleton for each endpoint, so the host's endpoints share one, and
    /// its HTTP client needs a free pool thread for each request, so the pool keeps enough.
    /// </summary>
    public class ServiceFixupBehavior : IEndpointBehavior, IOperationBehavior
    {
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Mono's HTTP client sends each request through a pool thread that the caller waits
            // for; callers holding pool threads while they call (the relay's connections) would
            // otherwise wait until the pool grew.
            int workerThreads, completionPortThreads;
            ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
            ThreadPool.SetMinThreads(Math.Max(workerThreads, 100), Math.Max(completionPortThreads, 100));

            // Mono sets the client operations' formatters before the endpoint's behaviors run.
            foreach (var operation in clientRuntime.Operations)
                operation.Formatter = new LockedFormatter { ClientFormatter = operation.Formatter };
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // Mono gives each endpoint a singleton of its own, so every endpoint of the host
            // serves the first one's.
            var dispatchRuntime = endpointDispatcher.DispatchRuntime;
            var firstDispatchRuntime = endpointDispatcher.ChannelDispatcher.Host.ChannelDispatchers.OfType<ChannelDispatcher>().First().Endpoints[0].DispatchRuntime;
            dispatchRuntime.SingletonInstanceContext = firstDispatchRuntime.SingletonInstanceContext;
            dispatchRuntime.InstanceContextProvider = firstDispatchRuntime.InstanceContextProvider;

            var instanceContext = dispatchRuntime.SingletonInstanceContext;
            if (instanceContext != null && instanceContext.State == CommunicationState.Created)
                instanceContext.Open();

            // The dispatch formatters are set by the operations' behaviors, which run after the
            // endpoint's, so each operation wraps its own after them.
            foreach (var operation in endpoint.Contract.Operations)
                if (!operation.Behaviors.Contains(typeof(ServiceFixupBehavior)))
                    operation.Behaviors.Add(this);
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            dispatchOperation.Formatter = new LockedFormatter { DispatchFormatter = dispatchOperation.Formatter };
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
        }

        public void Validate(OperationDescription operationDescription)
        {
        }

        class LockedFormatter : IClientMessageFormatter, IDispatchMessageFormatter
        {
            public IClientMessageFormatter ClientFormatter;
            public IDispatchMessageFormatter DispatchFormatter;

            public Message SerializeRequest(MessageVersion messageVersion, object[] parameters)
            {
                lock (this)
                    return ClientFormatter.SerializeRequest(messageVersion, parameters).CreateBufferedCopy(int.MaxValue).CreateMessage();
            }

            public object DeserializeReply(Message message, object[] parameters)
            {
                lock (this)
                    return ClientFormatter.DeserializeReply(message, parameters);
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                lock (this)
                    DispatchFormatter.DeserializeRequest(message, parameters);
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                lock (this)
                    return DispatchFormatter.SerializeReply(messageVersion, parameters, result).CreateBufferedCopy(int.MaxValue).CreateMessage();
            }
        }
    }
}
