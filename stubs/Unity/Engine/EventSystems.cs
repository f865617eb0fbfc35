// Stand-in for UnityEngine.EventSystems: the UI event system's pointer-over-UI query.
using System.Runtime.CompilerServices;

namespace UnityEngine.EventSystems;

public class EventSystem : MonoBehaviour
{
    public static EventSystem current { get; set; }
    /// Host side: what the plain event system answers (no UI of its own here).
    public static bool HostPointerOver;

    void OnEnable() { if (current == null) current = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPointerOverGameObject() => HostPointerOver;
}
