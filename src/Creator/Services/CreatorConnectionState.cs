/*
 * Connection states for the creator service, from unknown and checking to online, offline, server
 * unavailable, or needing authentication.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Creator.Api;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Services;

public enum CreatorConnectionState
{
    Unknown,
    Checking,
    Online,
    Offline,
    ServerUnavailable,
    AuthenticationRequired,
}
