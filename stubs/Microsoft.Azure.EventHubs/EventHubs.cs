// Stand-in for Microsoft.Azure.EventHubs (Event Hubs AMQP client): the members the Pla SDK calls. There is no AMQP transport; SendAsync fails as against an unreachable namespace.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Azure.EventHubs
{
    public class EventHubsConnectionStringBuilder
    {
        public EventHubsConnectionStringBuilder(Uri endpointAddress, string entityPath, string sharedAccessSignature, TimeSpan operationTimeout)
        {
            Endpoint = endpointAddress;
            EntityPath = entityPath;
            SharedAccessSignature = sharedAccessSignature;
            OperationTimeout = operationTimeout;
        }

        public Uri Endpoint { get; set; }
        public string EntityPath { get; set; }
        public string SharedAccessSignature { get; set; }
        public TimeSpan OperationTimeout { get; set; }

        public override string ToString()
        {
            return $"Endpoint={Endpoint};EntityPath={EntityPath};SharedAccessSignature={SharedAccessSignature};OperationTimeout={OperationTimeout}";
        }
    }

    public class EventData : IDisposable
    {
        public EventData(byte[] array)
        {
            Body = new ArraySegment<byte>(array);
        }

        public ArraySegment<byte> Body { get; }
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public void Dispose()
        {
        }
    }

    public class EventDataBatch : IDisposable
    {
        private readonly List<EventData> _events = new List<EventData>();
        private readonly long _maxSizeInBytes;
        private long _size;

        public EventDataBatch(long maxSizeInBytes, string partitionKey = null)
        {
            _maxSizeInBytes = maxSizeInBytes;
        }

        public int Count => _events.Count;

        public bool TryAdd(EventData eventData)
        {
            long size = eventData.Body.Count + eventData.Properties.Sum(p => p.Key.Length + (p.Value?.ToString().Length ?? 0));
            if (_size + size > _maxSizeInBytes)
            {
                return false;
            }
            _size += size;
            _events.Add(eventData);
            return true;
        }

        public IEnumerable<EventData> ToEnumerable()
        {
            return _events;
        }

        public void Dispose()
        {
        }
    }

    public class EventHubClient
    {
        private const long MaxMessageSizeInBytes = 1024 * 1024;
        private readonly EventHubsConnectionStringBuilder _builder;

        private EventHubClient(EventHubsConnectionStringBuilder builder)
        {
            _builder = builder;
        }

        public bool IsClosed { get; private set; }

        public static EventHubClient CreateFromConnectionString(string connectionString)
        {
            var parts = connectionString.Split(';').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : string.Empty);
            // Requires Endpoint, EntityPath, SharedAccessSignature and OperationTimeout all to be
            // present, or throws KeyNotFoundException; the real client also accepts
            // SharedAccessKeyName with SharedAccessKey, and a string without OperationTimeout.
            return new EventHubClient(new EventHubsConnectionStringBuilder(new Uri(parts["Endpoint"]), parts["EntityPath"], parts["SharedAccessSignature"], TimeSpan.Parse(parts["OperationTimeout"])));
        }

        public EventDataBatch CreateBatch()
        {
            return new EventDataBatch(MaxMessageSizeInBytes);
        }

        public Task SendAsync(IEnumerable<EventData> eventDatas)
        {
            // Throws at once instead of sending, unlike the real client, which sends the events
            // over AMQP and reports a failure through the returned task.
            throw new InvalidOperationException($"No AMQP transport to {_builder.Endpoint} in this stand-in.");
        }

        public Task CloseAsync()
        {
            IsClosed = true;
            return Task.CompletedTask;
        }
    }
}
