using System;
using System.Data;
using Google.Cloud.Firestore;
using System.Text;
using Google.Api.Gax;
using Google.Cloud.PubSub.V1;
using Grpc.Core;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;

namespace calbeTia
{
    public class ClsChannel
    {
        public async Task Listen()
        {
            string subid = "clientQ-worker-" + Global.auth.workerId;

            SubscriptionName subscriptionName = null;
            Global.AddInfo("Wait to listen channel " + subid);
            try
            {
                SubscriberServiceApiClient subscriberService = await new SubscriberServiceApiClientBuilder { EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.BuildAsync();
                TopicName topicName = TopicName.FromProjectTopic(Global.projectId, Global.topicClient);
                subscriptionName = new SubscriptionName(Global.projectId, subid);
                await subscriberService.CreateSubscriptionAsync(subscriptionName, topicName, pushConfig: null, ackDeadlineSeconds: 10);
            }
            catch (RpcException ex)
            {
                Global.AddInfo($"Subscription {subid} existed. Exception: {ex.StatusCode}");
                Global.AddInfo("*** WARNING: overwrite the existed Subscription " + subid + ". ***");
            }

            SubscriberClient subscriber = await new SubscriberClientBuilder { SubscriptionName = subscriptionName, EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.BuildAsync();
            Global.AddInfo("Listen to " + subid);

            Global.subscriptionId = subid;
            _ = subscriber.StartAsync((PubsubMessage message, CancellationToken cancel) =>
            {
                string value = System.Text.Encoding.UTF8.GetString(message.Data.ToArray());
                Global.monitor.RunCommand(value).Wait();
                return Task.FromResult(SubscriberClient.Reply.Ack);
            });
        }

        internal async Task RemoveSubscription()
        {
            try
            {
                // remove subcription
                string subId = Global.subscriptionId;
                if (!string.IsNullOrEmpty(subId))
                {
                    Global.AddInfo("Wait to remove channel " + subId);
                    SubscriberServiceApiClient subscriberService = new SubscriberServiceApiClientBuilder { EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.Build();
                    SubscriptionName subscriptionName = new SubscriptionName(Global.projectId, subId);
                    await subscriberService.DeleteSubscriptionAsync(subscriptionName);
                }

            }
            catch (Exception ex) {
                Global.AddInfo("Exception: " + ex.Message);
            }
        }
    }
}
