/*
 * Holds one level-progression event: its kind, scene, object path and component index. Values are
 * fixed at construction, and only this assembly can create one.
 */
namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class LevelProgressionEventData
    {
        public LevelProgressionEventKind Kind { get; private set; }
        public string SceneName { get; private set; }
        public string ObjectPath { get; private set; }
        public byte ComponentIndex { get; private set; }

        internal LevelProgressionEventData(
            LevelProgressionEventKind kind,
            string sceneName,
            string objectPath,
            byte componentIndex)
        {
            Kind = kind;
            SceneName = sceneName;
            ObjectPath = objectPath;
            ComponentIndex = componentIndex;
        }
    }
}
