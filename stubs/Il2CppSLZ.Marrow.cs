// Stand-in for the game's Il2Cpp Marrow types: a rig's manager, hands and grips.
namespace Il2CppSLZ.Marrow.Interaction
{
    public enum Handedness { LEFT, RIGHT }
}

namespace Il2CppSLZ.Marrow
{
    public class Grip : UnityEngine.Object { }

    public class Hand : UnityEngine.Object
    {
        public Interaction.Handedness handedness;
        // What the hand holds, null when it is empty.
        public UnityEngine.Object AttachedReceiver;
    }

    public class RigManager : UnityEngine.Object
    {
        public float health = 100f;
    }
}
