// Stand-in for the game's navigation agent: path request/answer state kept in three components per agent.
using Unity.Entities;
using Unity.Mathematics;
using static Utility.EnumsStorage;

namespace Components;

/// Copied into jobs; writes only to the components passed by ref. The game's request collector
/// (Game.NavigationRequestSystem) turns a fresh Request into a PathRequest on the side's queue.
public struct Navigation
{
    public static Navigation Initialize(SystemBase system) => default;
    /// Requests read Time.frameCount when made, so there is no per-frame state to refresh.
    public void Update(SystemBase system) { }

    public void Request(float2 position, ref AgentTarget target, ref AgentStatus status)
    {
        target.RequestPosition = position;
        status.RequestInProgress = true;
        status.CurrentStatus = PathRequestStatus.Idle;
        status.RequestFrame = UnityEngine.Time.frameCount;
    }

    public void ForceStop(ref AgentTarget target, ref AgentStatus status)
    {
        target.RequestPosition = target.TargetPosition;
        status.RequestInProgress = false;
        status.CurrentStatus = PathRequestStatus.NoTarget;
        status.PathId = -1;
    }

    public void PathReady(int pathId, float2 position, ref AgentTarget target, ref AgentStatus status, ref AgentCache cache)
    {
        target.RequestPosition = target.TargetPosition = position;
        status.RequestInProgress = false;
        status.CurrentStatus = PathRequestStatus.TargetFound;
        status.PathId = cache.PathId = pathId;
    }

    public void PathInvalid(float2 position, ref AgentTarget target, ref AgentStatus status)
    {
        target.RequestPosition = target.TargetPosition = position;
        status.RequestInProgress = false;
        status.CurrentStatus = PathRequestStatus.Canceled;
        status.PathId = -1;
    }

    public struct AgentTarget : IComponentData
    {
        public float2 RequestPosition { get; internal set; }
        public float2 TargetPosition { get; internal set; }
    }

    public struct AgentStatus : IComponentData
    {
        public PathRequestStatus CurrentStatus { get; internal set; }
        public bool RequestInProgress { get; internal set; }
        public int PathId { get; internal set; }
        public int RequestFrame { get; internal set; }
    }

    public struct AgentCache : IComponentData
    {
        public int PathId { get; internal set; }
    }
}
