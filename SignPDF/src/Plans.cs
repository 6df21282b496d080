namespace SignPDF;

/// <summary>The plans an account's licence can name, and what each one allows.</summary>
internal static class Plans
{
    /// <param name="MaxStamps">Own stamps one document may carry; 0 for no limit.</param>
    public sealed record Plan(string Id, string Name, int MaxStamps, bool CustomSignature);

    private static readonly Plan[] All =
    [
        new("basic", "Basic", 1, false),
        new("pro", "Pro", 3, true),
        new("team", "Team", 0, true),
    ];

    /// <summary>The plan with this id, or null (no plan, or one this version doesn't know).</summary>
    public static Plan? Find(string planId) => All.FirstOrDefault(p => p.Id == planId);
}

/// <summary>What the current account's plan allows; without a plan, nothing a plan gates.</summary>
internal static class PlanLimits
{
    /// <summary>Holds only while the licence is active, as <see cref="Account.Plan"/> does.</summary>
    private static Plans.Plan? Current => Plans.Find(Account.Plan);

    /// <summary>Null when the plan allows stamps in this style; otherwise why not.</summary>
    public static string? WhyNotStyle(StampStyle style) =>
        style == StampStyle.CustomSignature && Current is not { CustomSignature: true }
            ? L.T("The \"Custom Signature\" stamp isn't included in your plan.")
            : null;

    /// <summary>
    /// Null when <paramref name="slot"/> may be turned on beside the own stamps already on the
    /// document; otherwise why not. Without a plan one stamp is allowed, as in the smallest plan.
    /// </summary>
    public static string? WhyCannotEnable(StampSlot slot, IEnumerable<StampSlot> ownSlotsOn)
    {
        if (WhyNotStyle(slot.Design.Style) is { } why) return why;
        var max = Current?.MaxStamps ?? 1;
        return max > 0 && ownSlotsOn.Count(s => !ReferenceEquals(s, slot)) >= max
            ? L.T("Your plan allows {0} stamp(s) on one document. Turn another stamp off first, or choose a plan with more stamps.", max)
            : null;
    }
}
