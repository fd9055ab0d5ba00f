/*
 * Immutable records that group named events, each with raw JSON parameters, under a batch
 * identifier and a client identifier.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace LANTANIA.Reader.Analytics;

/// <summary>
/// Record equality compares the Events array by reference, not element by element.
/// </summary>
public sealed record WindowsAnalyticsBatch(
    Guid BatchId,
    string ClientId,
    WindowsAnalyticsEvent[] Events);

/// <summary>
/// Params stores each value as a JsonElement, so its JSON kind is kept until a reader converts it.
/// </summary>
public sealed record WindowsAnalyticsEvent(
    string Name,
    Dictionary<string, JsonElement> Params);
