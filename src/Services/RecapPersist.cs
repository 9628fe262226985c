/*
 * Bundles a recap state with an optional session, which may be null.
 */
namespace VeldeRo.App.Services;

public sealed record RecapPersist(RecapState State, RecapSession? Session);
