/*
 * Immutable record of three boolean switches named Destiny, Market and Events, compared by value.
 */
using System.Text.Json;

namespace VeldeRo.App.Services
{
    public sealed record ConfigFeeds(bool Destiny, bool Market, bool Events);
}
