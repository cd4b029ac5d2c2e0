/*
 * Holds the pure rules for level exits: whether a new exit may replace the committed one, and
 * whether a claimed position is close enough.
 */
using System;
namespace ULTRAKILL.Bloodlink.Levels{internal static class LevelExitPolicy{
 internal static bool CanReplace(string currentScene,string currentPath,bool currentSecond,string nextScene,string nextPath,bool nextSecond){if(string.IsNullOrWhiteSpace(nextScene)||string.IsNullOrWhiteSpace(nextPath))return false;if(currentPath==null)return true;return string.Equals(currentScene,nextScene,StringComparison.Ordinal)&&currentPath!=nextPath&&!currentSecond&&nextSecond;}
 /// <summary>
 /// Distances are squared: the snapshot gap may be up to 32 units and the trigger gap up to 3
 /// units, and NaN or infinite values fail.
 /// </summary>
 internal static bool IsReachable(bool fresh,bool alive,float snapshotDistanceSquared,float triggerDistanceSquared){return fresh&&alive&&Finite(snapshotDistanceSquared)&&Finite(triggerDistanceSquared)&&snapshotDistanceSquared>=0f&&snapshotDistanceSquared<=32f*32f&&triggerDistanceSquared>=0f&&triggerDistanceSquared<=9f;}
 static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
}}
