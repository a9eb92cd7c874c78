using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Serialization
{
    /// <summary>
    /// A single keyed migration step. <see cref="FromVersion"/> is the version it upgrades *from*;
    /// the step moves the document to <c>FromVersion + 1</c> by applying <see cref="Apply"/> to a
    /// <see cref="JsonObject"/>.
    /// </summary>
    public sealed record Migration(int FromVersion, Action<JsonObject> Apply);
}
