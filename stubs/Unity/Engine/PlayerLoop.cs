// Stand-in for UnityEngine.LowLevel.PlayerLoop: a settable loop tree whose Update phase EngineLoop runs each frame.
using System;

namespace UnityEngine.LowLevel;

public struct PlayerLoopSystem
{
    public delegate void UpdateFunction();
    public Type type;
    public PlayerLoopSystem[] subSystemList;
    public UpdateFunction updateDelegate;
    public override string ToString() => type?.Name ?? "";
}

public class PlayerLoop
{
    internal static PlayerLoopSystem current = GetDefaultPlayerLoop();

    /// <summary>
    /// There are only three phases, one Update subsystem and no update delegates; Unity's default
    /// loop has more phases, each holding many native subsystems.
    /// </summary>
    public static PlayerLoopSystem GetDefaultPlayerLoop() => new()
    {
        subSystemList = new[]
        {
            new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.EarlyUpdate) },
            new PlayerLoopSystem
            {
                type = typeof(UnityEngine.PlayerLoop.Update),
                subSystemList = new[] { new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate) } },
            },
            new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PreLateUpdate) },
        },
    };

    /// A copy, as Unity gives: edits take effect only through SetPlayerLoop.
    public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(current);
    public static void SetPlayerLoop(PlayerLoopSystem loop) => current = Copy(loop);

    static PlayerLoopSystem Copy(PlayerLoopSystem s)
    {
        if (s.subSystemList != null) s.subSystemList = Array.ConvertAll(s.subSystemList, Copy);
        return s;
    }
}
