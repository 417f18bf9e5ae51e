using System;
using System.Collections.Generic;
using SecManager.Core.Util;

namespace SecManager.Core.Detection;

/// <summary>Stub fuer Test und Fremdplattformen ohne Defender.</summary>
public sealed class NoDefender : IDefenderSource
{
    /// <summary>
    /// Always reports Unknown and no detections, whatever the time given.
    /// </summary>
    public DefenderStatus GetStatus() => DefenderStatus.Unknown;
    public List<DefenderDetection> GetDetections(DateTime since) => new();
}
