// Stand-in for UnityEngine.PlayerLoop: the phase marker types of the default player loop.
namespace UnityEngine.PlayerLoop;

public struct EarlyUpdate { }
public struct Update { public struct ScriptRunBehaviourUpdate { } }
public struct PreLateUpdate { }
