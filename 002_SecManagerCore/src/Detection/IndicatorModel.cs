/*
 * Defines the detection data: an Indicator records one rule hit on an event, with its stage and
 * weight, and an AlertCandidate carries a time span, severity, score, reasons and evidence lists.
 */
using System;
using System.Collections.Generic;

namespace SecManager.Core.Detection;

/// <summary>Angriffsphasen in der Reihenfolge des Vorgehens; der Bericht sortiert danach.</summary>
public enum Stage { Delivery, Execution, Persistence, DefenseEvasion, CredentialAccess, Impact }

public sealed record Indicator(
    string EventId,
    DateTime Time,
    string Rule,
    Stage Stage,
    int Weight,
    string Text,
    string Path,
    string Source,
    string Evidence);

/// <summary>
/// The record declares no link between EvidenceIds and EvidenceTexts, so their lengths or order may
/// differ.
/// </summary>
public sealed record AlertCandidate(
    string Id,
    DateTime FirstTime,
    DateTime LastTime,
    AlertSeverity Severity,
    double Score,
    string Title,
    string Summary,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<string> EvidenceIds,
    IReadOnlyList<string> EvidenceTexts);
