/*
 * Returns every IKafkaConsumer registered in the container, including each one added by
 * AddKafkaConsumer, by querying the provider on every call.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Mitevex.Kafka.Infrastructure.Core
{
    public class KafkaConsumerFactory : IKafkaConsumerFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public KafkaConsumerFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IEnumerable<IKafkaConsumer> CreateConsumers()
        {
            return _serviceProvider.GetServices<IKafkaConsumer>();
        }
    }
}
