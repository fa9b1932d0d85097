// Stand-in for the MQTTnet 4 client library (not served for net48 here): the options, messages,
// topic filters and event arguments that src/ uses, with only the members it calls.
using System;
using MQTTnet.Client;
using MQTTnet.Protocol;

namespace MQTTnet.Protocol
{
    /// <summary>
    /// Only the first two levels exist in this stub; MQTTnet also defines ExactlyOnce.
    /// </summary>
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1
    }
}

namespace MQTTnet
{
    public class MqttFactory
    {
        public IMqttClient CreateMqttClient()
        {
            return new MqttClient();
        }
    }

    public class MqttApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
        public bool Retain { get; set; }
    }

    public class MqttApplicationMessageBuilder
    {
        private readonly MqttApplicationMessage message = new MqttApplicationMessage();

        public MqttApplicationMessageBuilder WithTopic(string topic)
        {
            message.Topic = topic;
            return this;
        }

        public MqttApplicationMessageBuilder WithPayload(byte[] payload)
        {
            message.Payload = payload;
            return this;
        }

        public MqttApplicationMessageBuilder WithQualityOfServiceLevel(MqttQualityOfServiceLevel level)
        {
            message.QualityOfServiceLevel = level;
            return this;
        }

        public MqttApplicationMessageBuilder WithRetainFlag(bool retain)
        {
            message.Retain = retain;
            return this;
        }

        /// <summary>
        /// This stub hands back the same message instance on every call and does not check the
        /// topic, where MQTTnet builds a new message and throws on an invalid topic.
        /// </summary>
        public MqttApplicationMessage Build()
        {
            return message;
        }
    }

    public class MqttTopicFilter
    {
        public string Topic { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }

    public class MqttTopicFilterBuilder
    {
        private readonly MqttTopicFilter filter = new MqttTopicFilter();

        public MqttTopicFilterBuilder WithTopic(string topic)
        {
            filter.Topic = topic;
            return this;
        }

        public MqttTopicFilterBuilder WithQualityOfServiceLevel(MqttQualityOfServiceLevel level)
        {
            filter.QualityOfServiceLevel = level;
            return this;
        }

        public MqttTopicFilter Build()
        {
            return filter;
        }
    }
}

namespace MQTTnet.Client
{
    public class MqttClientOptions
    {
        public string Host { get; set; }
        public int Port { get; set; } = 1883;
        public string ClientId { get; set; } = "";
        public bool CleanSession { get; set; } = true;
        public TimeSpan KeepAlivePeriod { get; set; } = TimeSpan.FromSeconds(15);
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithTcpServer(string host, int port)
        {
            options.Host = host;
            options.Port = port;
            return this;
        }

        public MqttClientOptionsBuilder WithClientId(string clientId)
        {
            options.ClientId = clientId;
            return this;
        }

        public MqttClientOptionsBuilder WithCleanSession(bool cleanSession)
        {
            options.CleanSession = cleanSession;
            return this;
        }

        public MqttClientOptionsBuilder WithKeepAlivePeriod(TimeSpan period)
        {
            options.KeepAlivePeriod = period;
            return this;
        }

        public MqttClientOptionsBuilder WithTimeout(TimeSpan timeout)
        {
            options.Timeout = timeout;
            return this;
        }

        public MqttClientOptionsBuilder WithCredentials(string username, string password)
        {
            options.Username = username;
            options.Password = password;
            return this;
        }

        /// <summary>
        /// This stub returns the options even when WithTcpServer was never called, where MQTTnet
        /// throws because no channel is set.
        /// </summary>
        public MqttClientOptions Build()
        {
            return options;
        }
    }

    public class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        public MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage message)
        {
            ApplicationMessage = message;
        }

        public MqttApplicationMessage ApplicationMessage { get; }
    }

    public class MqttClientConnectedEventArgs : EventArgs
    {
    }

    public enum MqttClientDisconnectReason
    {
        NormalDisconnection,
        ConnectionLost
    }

    public class MqttClientDisconnectedEventArgs : EventArgs
    {
        public MqttClientDisconnectedEventArgs(Exception exception, MqttClientDisconnectReason reason)
        {
            Exception = exception;
            Reason = reason;
        }

        public Exception Exception { get; }
        public MqttClientDisconnectReason Reason { get; }
    }
}
