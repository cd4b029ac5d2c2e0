/*
 * Maps mission numbers to scene names, labels and layer numbers. Missions 36 to 41 are secret
 * missions resolved from parallel arrays, and 200 and 201 are the Sandbox and Cyber Grind
 * activities. All other numbers are passed to GetMissionName.
 */
using System;

namespace ULTRAKILL.Bloodlink.Core
{
    internal static class SecretMissionCatalog
    {
        internal const int FirstMission = 36;
        internal const int LastMission = 41;
        internal const int Sandbox = 200;
        internal const int CyberGrind = 201;
        internal const string SandboxScene = "uk_construct";
        internal const string CyberGrindScene = "Endless";

        /// <summary>
        /// The arrays are parallel and share one order, with index = mission - 36. Mission 39 gives
        /// index 3: "Level 4-S", "4-S" and layer 4.
        /// </summary>
        internal static readonly int[] Missions = { 36, 37, 38, 39, 40, 41 };
        private static readonly string[] Scenes = {"Level 0-S", "Level 1-S", "Level 2-S", "Level 4-S", "Level 5-S", "Level 7-S"};
        private static readonly string[] Numbers = {"0-S", "1-S", "2-S", "4-S", "5-S", "7-S"};
        private static readonly string[] Names = {"SECRET MISSION", "SECRET MISSION", "SECRET MISSION", "SECRET MISSION", "SECRET MISSION", "SECRET MISSION"};
        private static readonly int[] Layers = {0, 1, 2, 4, 5, 7};

        internal static bool IsSecretMission(int mission) => mission >= FirstMission && mission <= LastMission;
        internal static bool IsActivity(int mission) => mission == Sandbox || mission == CyberGrind;
        /// <summary>
        /// Accepted ranges are 1–35, 36–41, 100–109, 200, 201 and 666–668.
        /// </summary>
        internal static bool IsValid(int mission) => IsSecretMission(mission) || IsActivity(mission) || (mission >= 1 && mission <= 35) || (mission >= 100 && mission <= 109) || (mission >= 666 && mission <= 668);

        private static int Index(int mission) => mission - FirstMission;

        internal static string SceneName(int mission)
        {
            if (mission == Sandbox) return SandboxScene;
            if (mission == CyberGrind) return CyberGrindScene;
            // IsValid is not checked here, so any other number goes straight to GetMissionName.
            return IsSecretMission(mission) ? Scenes[Index(mission)] : GetMissionName.GetSceneName(mission);
        }

        internal static string NumberLabel(int mission)
        {
            if (mission == Sandbox) return "SANDBOX";
            if (mission == CyberGrind) return "CYBER GRIND";
            return IsSecretMission(mission) ? Numbers[Index(mission)] : GetMissionName.GetMissionNumberOnly(mission);
        }

        internal static string NameLabel(int mission)
        {
            if (mission == Sandbox) return "UK_CONSTRUCT";
            if (mission == CyberGrind) return "ENDLESS WAVES";
            return IsSecretMission(mission) ? Names[Index(mission)] : GetMissionName.GetMissionNameOnly(mission);
        }

        internal static int LayerNumber(int mission)
        {
            // Returns -1 for every mission outside 36–41, including the activities.
            return IsSecretMission(mission) ? Layers[Index(mission)] : -1;
        }

        internal static int MissionForLayer(int layer)
        {
            // Searches the Layers array in reverse. Layer 5 is at index 4, giving mission 40.
            // Layers 3 and 6 are not listed, so they give -1.
            int index = Array.IndexOf(Layers, layer);
            return index >= 0 ? Missions[index] : -1;
        }
    }
}
