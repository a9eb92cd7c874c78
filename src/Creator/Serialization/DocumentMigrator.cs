using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreren.Creator.Domain;

namespace Melreren.Creator.Serialization
{
    /// <summary>
    /// Raised when a document declares a schema version newer than this build understands.
    /// The document is left untouched on disk; the caller should surface a friendly message instead
    /// of guessing at a shape it does not know.
    /// </summary>
    public sealed class UnsupportedSchemaException : Exception
    {
        /// <summary>
        /// The declared version from the document, kept so callers can show it in their message.
        /// </summary>
        public int DocumentVersion { get; }

        public UnsupportedSchemaException(int documentVersion)
            : base($"Content schema version {documentVersion} is newer than the supported version "
                + "3.")
            => DocumentVersion = documentVersion;
    }

    /// <summary>
    /// A single keyed migration step. <see cref="FromVersion"/> is the version it upgrades *from*;
    /// the step moves the document to <c>FromVersion + 1</c> by applying <see cref="Apply"/> to a
    /// <see cref="JsonObject"/>.
    /// </summary>
    public sealed record Migration(int FromVersion, Action<JsonObject> Apply);
}
