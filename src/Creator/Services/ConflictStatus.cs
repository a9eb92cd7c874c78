/*
 * Four outcomes of comparing local content with its published state, including an unknown result.
 */
using System.Security.Cryptography;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Services;

public enum ConflictStatus
{
    NeverPublished,
    UpToDate,
    RemoteNewer,
    Unknown
}
