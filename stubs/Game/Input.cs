// Stands in for the game's input: actions (Hex.InputSys), the dispatcher (cbf) and the stack of input contexts (cbe and its subclasses).
using System.Runtime.CompilerServices;
using Hex.InputSys;

namespace Hex.InputSys
{
    public sealed class InputAction
    {
        public InputAction(int inputAction) => this.inputAction = inputAction;
        public int inputAction;
    }
}

/// <summary>Hands each action to the contexts from the top of the stack down until one takes it.</summary>
public sealed class cbf
{
    public readonly List<cbe> contexts = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void kqd(InputAction action)
    {
        for (var i = contexts.Count - 1; i >= 0; i--) if (contexts[i].qqc(action)) return;
    }
}

/// <summary>An input context; takes every action it is given and records its code.</summary>
public class cbe
{
    public readonly List<int> handled = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool qqc(InputAction action) { handled.Add(action.inputAction); return true; }
}

namespace MapMain
{
    /// <summary>The adventure map's context: takes actions only while the map is active.</summary>
    public sealed class MapInputContext : cbe
    {
        public bool active = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool qqc(InputAction action) => active && base.qqc(action);
    }
}
