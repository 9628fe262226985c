/*
 * Holds one captured packet as an immutable record: UTC time, kind, short code, name, and
 * parameter values keyed by byte.
 */
using System;
using System.Collections.Generic;

namespace VeldeRo.App.Services
{
    public sealed record CapturedPacket(
        DateTime Utc,
        string Kind,
        short Code,
        string Name,
        Dictionary<byte, object> Parameters);
}
