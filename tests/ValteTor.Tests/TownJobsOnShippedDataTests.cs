using System.Reflection;
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>Main's town jobs on the town data the program ships (the placeholder pack's side files).</summary>
[Collection(ProcessStateCollection.Name)]
public class TownJobsOnShippedDataTests
{
    // The shipped colliders and vehicles, installed from the program's own resources as Main does
    // at start: the door audit walks into both pet shops through their doors, and the drive audit
    // takes every parked vehicle and drives it.
    [Fact]
    public void DoorAuditEntersThePetShops_DriveAuditDrivesTheParkedVehicles()
    {
        RealTownPlanOnShippedDataTests.InstallShippedTown();

        var (doors, doorReport) = Run("RunDoorAudit", "--door-audit=10218", new[] { "--door-audit=10218" });
        Assert.Equal(0, doors);
        Assert.Contains("DOOR AUDIT: 2 buildings: 2 enterable", doorReport);
        var (_, driveReport) = Run("RunDriveAudit", "--drive-audit");
        Assert.Contains("DRIVE AUDIT: 2 parked vehicles, 0 stuck both ways", driveReport);
    }

    static (int Code, string Text) Run(string method, params object[] args)
    {
        var run = typeof(ValteTor.Game.Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!;
        var before = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { return ((int)run.Invoke(null, args)!, text.ToString()); }
        finally { Console.SetOut(before); }
    }
}
