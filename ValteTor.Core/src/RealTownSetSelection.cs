/*
 * Holds a chosen set's identity and rotation, and a placement target with validity, reason and
 * Min/Max bounds.
 */
using System.Numerics;
namespace ValteTor.Core;
public readonly record struct RealTownSetSelection(string Model,string Name,string SetNumber,int Year,int QuarterTurns); public readonly record struct RealTownSetTarget(bool Valid,Vector3 Position,string Reason,int QuarterTurns,Vector3 Min,Vector3 Max);
