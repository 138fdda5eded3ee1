// Stand-in for Google Pub/Sub: topics exist on first use, each subscription gets a copy of what is
// published to its topic after it was created, and each message is delivered once.
using System.Collections.Concurrent;
using System.Threading.Channels;
using Google.Cloud.PubSub.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace StubServer
{
    public class ClsPubSub
    {
        public class ClsSubscription
        {
            public string topic;
            public Channel<PubsubMessage> queue = Channel.CreateUnbounded<PubsubMessage>();
        }

        public readonly ConcurrentDictionary<string, ClsSubscription> subscriptions = new();
        private long _nextId = 0;

        public string Publish(string topic, string text) => Publish(topic, new PubsubMessage { Data = ByteString.CopyFromUtf8(text) });

        public string Publish(string topic, PubsubMessage msg)
        {
            msg.MessageId = Interlocked.Increment(ref _nextId).ToString();
            msg.PublishTime = Timestamp.FromDateTime(DateTime.UtcNow);
            Console.WriteLine($"[{topic.Split('/').Last()}] {msg.Data.ToStringUtf8()}");
            foreach (var sub in subscriptions.Values.Where(s => s.topic == topic))
                sub.queue.Writer.TryWrite(msg);
            return msg.MessageId;
        }

        public ClsSubscription Find(string name)
        {
            if (subscriptions.TryGetValue(name, out var sub)) return sub;
            throw new RpcException(new Status(StatusCode.NotFound, "Subscription does not exist: " + name));
        }
    }

    public class ClsPublisher : Publisher.PublisherBase
    {
        private readonly ClsPubSub _pubsub;
        public ClsPublisher(ClsPubSub pubsub) { _pubsub = pubsub; }

        public override Task<PublishResponse> Publish(PublishRequest request, ServerCallContext context)
        {
            var response = new PublishResponse();
            foreach (var msg in request.Messages)
                response.MessageIds.Add(_pubsub.Publish(request.Topic, msg));
            return Task.FromResult(response);
        }
    }

    public class ClsSubscriber : Subscriber.SubscriberBase
    {
        private readonly ClsPubSub _pubsub;
        public ClsSubscriber(ClsPubSub pubsub) { _pubsub = pubsub; }

        public override Task<Subscription> CreateSubscription(Subscription request, ServerCallContext context)
        {
            if (!_pubsub.subscriptions.TryAdd(request.Name, new ClsPubSub.ClsSubscription { topic = request.Topic }))
                throw new RpcException(new Status(StatusCode.AlreadyExists, "Subscription already exists: " + request.Name));
            return Task.FromResult(request);
        }

        public override Task<Empty> DeleteSubscription(DeleteSubscriptionRequest request, ServerCallContext context)
        {
            _pubsub.Find(request.Subscription);
            _pubsub.subscriptions.TryRemove(request.Subscription, out var sub);
            sub.queue.Writer.TryComplete();
            return Task.FromResult(new Empty());
        }

        public override async Task StreamingPull(IAsyncStreamReader<StreamingPullRequest> requestStream,
            IServerStreamWriter<StreamingPullResponse> responseStream, ServerCallContext context)
        {
            if (!await requestStream.MoveNext()) return;
            var sub = _pubsub.Find(requestStream.Current.Subscription);
            // later requests carry acks and deadlines only: a message is delivered once
            _ = Task.Run(async () => { try { while (await requestStream.MoveNext()) { } } catch (Exception) { } });
            await foreach (var msg in sub.queue.Reader.ReadAllAsync(context.CancellationToken))
            {
                var response = new StreamingPullResponse();
                response.ReceivedMessages.Add(new ReceivedMessage { AckId = msg.MessageId, Message = msg });
                await responseStream.WriteAsync(response);
            }
        }

        public override Task<Empty> Acknowledge(AcknowledgeRequest request, ServerCallContext context) => Task.FromResult(new Empty());

        public override Task<Empty> ModifyAckDeadline(ModifyAckDeadlineRequest request, ServerCallContext context) => Task.FromResult(new Empty());
    }
}
