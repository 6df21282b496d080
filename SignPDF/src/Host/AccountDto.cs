/*
 * Immutable record of account state: configuration and sign-in flags plus optional email, plan and
 * expiry strings.
 */
using System.Text.Json;

namespace SignPDF.Host;

internal sealed record AccountDto(
    bool Configured,
    bool SignedIn,
    string? Email,
    string? Plan,
    string? PlanName,
    string? ExpiresIso);
