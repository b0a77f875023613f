/*
 * A Newtonsoft.Json contract resolver for SignalR serialization. Types from the assembly that
 * defines Hub get camelCase property names. All other types, such as application payloads, keep
 * their declared property names through the default resolver.
 */
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json.Serialization;
using System.Reflection;

namespace SignalRMessaging.Core;

// https://learn.microsoft.com/en-us/aspnet/core/signalr/serialization?source=recommendations&view=aspnetcore-7.0#use-pascalcase-on-the-client-side-of-a-signalr-net-client
public class SignalRContractResolver : IContractResolver
{
    private readonly Assembly _assembly;
    private readonly IContractResolver _camelCaseContractResolver;
    private readonly IContractResolver _defaultContractResolver;

    public SignalRContractResolver()
    {
        _defaultContractResolver = new DefaultContractResolver();
        _camelCaseContractResolver = new CamelCasePropertyNamesContractResolver();
        _assembly = typeof(Hub).Assembly;
    }

    public JsonContract ResolveContract(Type type)
    {
        // Assembly equality decides the case, so a MessageBusEventArgs payload serializes as Topic
        // rather than topic.
        if (type.Assembly.Equals(_assembly))
        {
            return _camelCaseContractResolver.ResolveContract(type);
        }

        return _defaultContractResolver.ResolveContract(type);
    }
}
