/*
 * Signals a capacity failure as an InvalidOperationException tagged with a reason, which defaults
 * to Workspace when the caller passes none.
 */
using System;

namespace Cyriren.SearchEngine.PgBlob;

/// <summary>Classifies capacity failures without forcing hosts to parse exception messages.</summary>
public sealed class PgBlobCapacityException : InvalidOperationException
{
    public PgBlobCapacityException(string message, PgBlobCapacityReason reason = PgBlobCapacityReason.Workspace)
        : base(message) => Reason = reason;

    public PgBlobCapacityReason Reason { get; }

    /// <summary>
    /// Each byte figure is nullable and init-only, so it stays null unless the thrower sets it in
    /// an object initializer.
    /// </summary>
    public long? WorkspaceReservedBytes { get; init; }
    public long? RequestedReservationBytes { get; init; }
    public long? WorkspaceLimitBytes { get; init; }
    public string? AllocationSite { get; init; }
}
