// Stand-in for the game's simulation system base: OnCreate/OnUpdate hooks plus a per-update command buffer played back after the update.
using Unity.Collections;
using Unity.Entities;

namespace Systems;

public abstract class SystemBaseSimulation : SystemBase
{
    EntityCommandBuffer _changes;
    bool _hasChanges;

    /// Created on first use in an update; played back and disposed when OnUpdateSimulation returns.
    protected EntityCommandBuffer ChangeCommandBuffer
    {
        get
        {
            if (!_hasChanges) { _changes = new EntityCommandBuffer(Allocator.TempJob); _hasChanges = true; }
            return _changes;
        }
    }

    protected override void OnCreate()
    {
        base.OnCreate();
        OnCreateForCompiler();
        OnCreateSimulation();
    }

    protected virtual void OnCreateSimulation() { }
    protected virtual void OnUpdateSimulation() { }

    protected override void OnUpdate()
    {
        try
        {
            OnUpdateSimulation();
            Dependency.Complete();
            if (_hasChanges) _changes.Playback(EntityManager);
        }
        finally
        {
            if (_hasChanges) { _hasChanges = false; _changes.Dispose(); }
        }
    }
}
