using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Newtonsoft.Json.Linq;

namespace Flash.Features.Business.LabAutomation.Abstractions.Models;

/// <summary>
/// The next command of Suite's robot queue: <c>{"id": "&lt;guid&gt;", "type": "BOOK_DRAWER", "payload": {"drawerName": "Drawer1"}}</c>
/// (payload fields: drawerName, plateId, slotId). Suite answers an empty object when the queue is empty, which equals
/// <see cref="EmptyObject"/>.
/// </summary>
public sealed class NextCommandResult : IEquatable<NextCommandResult>
{
    public Guid Id { get; set; }

    public string Type { get; set; }

    public JObject Payload { get; set; }

    public static NextCommandResult EmptyObject() => new NextCommandResult();

    /// <summary>
    /// The command as the request its handler takes: the payload's fields, the command's id and type.
    /// </summary>
    public T To<T>() where T : PayloadBase, new()
    {
        T payload = Payload?.ToObject<T>() ?? new T();
        payload.CommandId = Id;
        payload.Type = Type;
        return payload;
    }

    public bool Equals(NextCommandResult other) =>
        other is not null && Id == other.Id && Type == other.Type && JToken.DeepEquals(Payload, other.Payload);

    public override bool Equals(object obj) => Equals(obj as NextCommandResult);

    public override int GetHashCode() => HashCode.Combine(Id, Type);

    public static bool operator ==(NextCommandResult left, NextCommandResult right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(NextCommandResult left, NextCommandResult right) => !(left == right);

    public override string ToString() => $"{Type}, Id: {Id}, Payload: {Payload?.ToString(Newtonsoft.Json.Formatting.None)}";
}
