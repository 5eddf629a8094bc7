/*
 * Checks KafkaOptions validation in two ways. Through the container, resolving the hosted services
 * of a provider with broken options throws one InvalidOperationException that lists every failed
 * rule. Called directly, Validate is given options where each theory row breaks one rule starting
 * from defaults, and exactly one result is expected. The defaults must therefore pass every rule.
 */
using System.ComponentModel.DataAnnotations;

namespace Mitevex.Kafka.Infrastructure.Tests;

public class SettingsTests
{
    private sealed class SettingsConsumer() : TestConsumer("settings-topic", "settings-group");

    /// <summary>
    /// No host is built and no BootstrapServers is set, so the failure surfaces when
    /// GetServices&lt;IHostedService&gt; resolves the services.
    /// </summary>
    private static ServiceProvider BuildProvider(Action<KafkaOptions> configure)
    {
        var services = new ServiceCollection().AddLogging();
        services.Configure(configure);
        services.AddKafkaInfrastructure();
        services.AddKafkaConsumer<SettingsConsumer>(TestKafka.Configuration);
        return services.BuildServiceProvider();
    }

    [Fact]
    public void Host_refuses_broken_settings_naming_every_broken_rule_and_accepts_the_defaults()
    {
        using var broken = BuildProvider(o =>
        {
            // SaslSsl without credentials and a heartbeat equal to the session timeout break two
            // rules at once, so the single message must name both.
            o.SecurityProtocol = SecurityProtocol.SaslSsl;
            o.HeartbeatIntervalMs = o.SessionTimeoutMs;
        });
        var error = Assert.Throws<InvalidOperationException>(() => broken.GetServices<IHostedService>().ToList());
        Assert.StartsWith("Некорректные настройки Kafka: ", error.Message);
        Assert.Contains("SaslUsername и SaslPassword обязательны", error.Message);
        Assert.Contains("HeartbeatIntervalMs должен быть меньше SessionTimeoutMs", error.Message);

        using var defaults = BuildProvider(_ => { });
        Assert.Equal(2, defaults.GetServices<IHostedService>().Count());
    }

    [Theory]
    [InlineData(nameof(KafkaOptions.SaslUsername), "SaslUsername и SaslPassword обязательны")]
    [InlineData(nameof(KafkaOptions.Acks), "EnableIdempotence требует Acks = All")]
    [InlineData(nameof(KafkaOptions.MaxInFlight), "EnableIdempotence требует MaxInFlight не больше 5")]
    [InlineData(nameof(KafkaOptions.HeartbeatIntervalMs), "HeartbeatIntervalMs должен быть меньше SessionTimeoutMs")]
    [InlineData(nameof(KafkaOptions.ConsumerPauseThresholdMs), "ConsumerPauseThresholdMs должен быть меньше ConsumerMaxPollAgeSeconds")]
    [InlineData(nameof(KafkaOptions.SendBufferBytes), "SendBufferBytes и ReceiveBufferBytes не могут быть отрицательными")]
    public void Validate_reports_exactly_the_broken_rule(string broken, string expected)
    {
        var options = new KafkaOptions();
        switch (broken)
        {
            case nameof(KafkaOptions.SaslUsername):
                // Setting only the password, under Ssl, is expected to trip the credential rule.
                options.SecurityProtocol = SecurityProtocol.Ssl;
                options.SaslPassword = "secret";
                break;
            case nameof(KafkaOptions.Acks): options.Acks = Acks.Leader; break;
            case nameof(KafkaOptions.MaxInFlight): options.MaxInFlight = 6; break;
            // The row relies on the default SessionTimeoutMs being no larger than 30001.
            case nameof(KafkaOptions.HeartbeatIntervalMs): options.HeartbeatIntervalMs = 30001; break;
            // Here the rule is broken by lowering ConsumerMaxPollAgeSeconds rather than by raising
            // the threshold.
            case nameof(KafkaOptions.ConsumerPauseThresholdMs): options.ConsumerMaxPollAgeSeconds = 30; break;
            // Only the receive side is negative, yet the expected message names both buffers, so
            // one message covers either field.
            case nameof(KafkaOptions.SendBufferBytes): options.ReceiveBufferBytes = -1; break;
        }

        // Assert.Single also fails if breaking one field trips a second rule.
        var result = Assert.Single(options.Validate(new ValidationContext(options)));
        Assert.StartsWith(expected, result.ErrorMessage);
    }
}
