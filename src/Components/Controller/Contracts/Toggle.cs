/*
 * Serialized by name. Uninitialized is the default value, 0.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<Toggle>))]
public enum Toggle
{
    Uninitialized,
    Enabled,
    Disabled,
}
