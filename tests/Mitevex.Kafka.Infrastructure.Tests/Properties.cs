// KafkaMetrics holds one consumer lag provider, that of the last monitor built, so hosts run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
