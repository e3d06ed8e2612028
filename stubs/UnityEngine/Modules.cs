// Stands in for UnityEngine.Rendering, UnityEngine.EventSystems (UI module) and UnityEngine.InputSystem.UI (Input System package).
namespace UnityEngine.Rendering { internal static class RenderingNamespace { } }
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { protected UIBehaviour(IntPtr pointer) : base(pointer) { } }
    public abstract class BaseInputModule : UIBehaviour { protected BaseInputModule(IntPtr pointer) : base(pointer) { } public abstract void Process(); }
}
namespace UnityEngine.InputSystem.UI
{
    /// <summary>UI input module. The stand-in scene has no uGUI to route pointer events to, so Process and ResetPointers have nothing to do.</summary>
    public class InputSystemUIInputModule : EventSystems.BaseInputModule
    {
        public InputSystemUIInputModule(IntPtr pointer) : base(pointer) { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Process() { }
        public void ResetPointers() { }
    }
}
