/*
 * Lists the phases an update check and install can report.
 */
namespace ValteTor.Game;

public enum FunCraftUpdatePhase
{
    Idle, Checking, Current, Available, Downloading, Ready, Error, Restarting
}
