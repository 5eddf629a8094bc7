/*
 * Declares a delegate that builds a string-keyed, string-valued consumer client.
 */
using Confluent.Kafka;

namespace Mitevex.Kafka.Infrastructure.Core;

internal delegate IConsumer<string, string> KafkaConsumerClientFactory(
    ConsumerConfig config,
    KafkaConsumerCallbacks callbacks);
