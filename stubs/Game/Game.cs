// Stand-in for the game's own classes (Il2CppSLZ.*): components with just the fields the mod
// reads, filled in by the game's part when it spawns the player.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public sealed class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public Il2CppSLZ.VRMK.Avatar avatar;
    }

    public sealed class PhysicsRig : MonoBehaviour { }

    public sealed class Hand : MonoBehaviour
    {
        public GameObject m_CurrentAttachedGO;
    }

    public sealed class InventorySlotReceiver : MonoBehaviour
    {
        /// <summary>The weapon in the slot, a component on it.</summary>
        public Component _slottedWeapon;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public sealed class MarrowEntity : MonoBehaviour { }
}

namespace Il2CppSLZ.VRMK
{
    public sealed class Avatar : MonoBehaviour { }
}

namespace Il2CppSLZ.Bonelab
{
    public sealed class UIRig : MonoBehaviour
    {
        public PopUpMenuView popUpMenu;
    }

    public sealed class PopUpMenuView : MonoBehaviour
    {
        public bool m_IsActivated;
    }
}
