/*
 * Immutable record that pairs a user id string with a display name.
 */
namespace VeldeRo.App.Services
{
    public sealed record ConfigUser(string Id, string DisplayName);
}
