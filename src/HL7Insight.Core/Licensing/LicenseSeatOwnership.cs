namespace HL7Insight.Core.Licensing;

/// <summary>
/// Per-windows-user seat ownership. A seat's <c>ScopeType</c> says whether it
/// belongs to the whole machine or to one windows user on it
/// (<see cref="PerUserScope"/>).
/// </summary>
public static class LicenseSeatOwnership
{
    /// <summary>The server's <c>ScopeType</c> value for a seat bound to one windows user.</summary>
    public const string PerUserScope = "DeviceAndUser";

    /// <summary>
    /// Whether the seat that just returned is one <c>callerUserId</c> may use.
    /// Thin wrapper over <see cref="Evaluate"/>.
    /// </summary>
    public static bool BelongsToCaller(string? seatScope, string? activatedByUserId, string? callerUserId)
        => Evaluate(seatScope, activatedByUserId, callerUserId) == SeatOwnership.Owned;

    /// <summary>
    /// Whether the seat that just returned belongs to the caller. See
    /// <see cref="SeatOwnership"/> for what each answer means.
    ///
    /// When <paramref name="callerUserId"/> is null or empty, a per-user seat
    /// comes back <see cref="SeatOwnership.NotOwned"/>: the stamp can never
    /// match, so that answer is not by itself proof of foreign ownership.
    /// </summary>
    public static SeatOwnership Evaluate(string? seatScope, string? activatedByUserId, string? callerUserId)
    {
        bool perUser = string.Equals(seatScope, PerUserScope, StringComparison.OrdinalIgnoreCase);
        bool named = !string.IsNullOrEmpty(activatedByUserId) && !string.IsNullOrEmpty(callerUserId);
        bool ours = named
            && string.Equals(activatedByUserId, callerUserId, StringComparison.OrdinalIgnoreCase);
        if (perUser)
        {
            // A per-user seat is the caller's only when its stamp names the caller.
            return ours ? SeatOwnership.Owned
                 : SeatOwnership.NotOwned;
        }

        if (!string.IsNullOrEmpty(seatScope))
        {
            // An explicit, unrecognised scope — not this client's to judge.
            return SeatOwnership.Owned;
        }

        // Empty scope with no stamp: treated as the whole machine's seat.
        if (string.IsNullOrEmpty(activatedByUserId))
        {
            return SeatOwnership.Owned;
        }

        // Empty scope stamped for someone else: ownership cannot be decided here.
        return ours ? SeatOwnership.Owned : SeatOwnership.Unverified;
    }
}

/// <summary>
/// Whether a returned seat belongs to the caller. Two of the three answers are
/// decisions; the third is abstention — see <see cref="Unverified"/>.
/// </summary>
public enum SeatOwnership
{
    /// <summary>This user activated it, or it is the whole machine's to use.</summary>
    Owned,

    /// <summary>A per-user seat that does not name the caller.</summary>
    NotOwned,

    /// <summary>
    /// A whole-machine seat stamped for a different user, so ownership is
    /// unknown.
    /// </summary>
    Unverified,
}
