// Stand-in for the maker's NTDLS.ReliableMessaging library: the handler methods a side has registered, each taking
// (RmContext, message type), found by the message type's full name.
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Reflection;

namespace NTDLS.ReliableMessaging
{
    internal class RmHandlers
    {
        private readonly ConcurrentDictionary<string, (object Handler, MethodInfo Method, Type MessageType)> _handlers = new();

        public void Add(object handler)
        {
            foreach (var method in handler.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                var parameters = method.GetParameters();
                if (parameters.Length == 2 && parameters[0].ParameterType == typeof(RmContext))
                {
                    var messageType = parameters[1].ParameterType;
                    _handlers[messageType.FullName ?? messageType.Name] = (handler, method, messageType);
                }
            }
        }

        /// <summary>Runs the handler of the envelope's message and returns what it returned.</summary>
        public object? Invoke(RmContext context, RmEnvelope envelope)
        {
            if (_handlers.TryGetValue(envelope.TypeName, out var handler) == false)
            {
                throw new InvalidOperationException($"No handler is registered for {envelope.TypeName}.");
            }

            var message = JsonConvert.DeserializeObject(envelope.Body, handler.MessageType);
            try
            {
                return handler.Method.Invoke(handler.Handler, [context, message]);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }
        }
    }
}
