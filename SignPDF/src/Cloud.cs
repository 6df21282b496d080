/*
 * Records carry cloud file metadata and storage usage figures, and an exception reports cloud
 * failures with an optional conflict flag.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace SignPDF;

public sealed record CloudFileInfo(string Id, string Name, long Size, string Sha256, long CreatedAt, long UpdatedAt, int ProjectVersion, string? ProjectId = null);

public sealed record CloudUsage(long Used, long Limit);

sealed class CloudException : Exception
{
	/// <summary>
	/// Conflict is false unless the caller passes true.
	/// </summary>
	public CloudException(string message, bool conflict = false) : base(message) => Conflict = conflict;
	public bool Conflict { get; }
}
