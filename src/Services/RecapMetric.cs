/*
 * Eight metrics, numbered 0 to 7 in declaration order, so an unset value means Fame.
 */
namespace VeldeRo.App.Services;

public enum RecapMetric
{
    Fame,
    Silver,
    ReSpec,
    Might,
    Favor,
    SilverLoot,
    FactionPoints,
    FactionCoins,
}
