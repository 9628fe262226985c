/*
 * Five sort modes, numbered 0 to 4 in declaration order, so an unset value means Ready.
 */
namespace VeldeRo.App.Services;

public enum IslandSortMode
{
    Ready,
    Name,
    Owner,
    Biome,
    Visited,
}
