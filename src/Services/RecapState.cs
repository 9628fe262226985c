/*
 * Four states, numbered 0 to 3 in declaration order, so an unset value reads as Idle.
 */
namespace VeldeRo.App.Services;

public enum RecapState
{
    Idle,
    Recording,
    Paused,
    Stopped,
}
