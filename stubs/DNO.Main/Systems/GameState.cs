// Stand-in for the game's session state: population counters and the queue of game-state update tasks.
using Unity.Entities;

namespace Systems.GameStateSystems;

public static class GameState
{
    public static CommonStateData CommonState = new() { populationMaxValue = 100 };

    public struct CommonStateData
    {
        public int populationValue;
        public int populationMaxValue;
    }
}

public enum GameStateUpdateTaskType { CastSkill, CastSkillOnTower }

/// One queued game-state task (an entity of its own, created through a command buffer).
public struct GameStateUpdateTask : IComponentData { public GameStateUpdateTaskType type; }

public struct GameStateArchetypesStorage
{
    public void UpdateGameState(int sortKey, EntityCommandBuffer.ParallelWriter buffer, GameStateUpdateTaskType type)
    {
        var task = buffer.CreateEntity(sortKey);
        buffer.AddComponent(sortKey, task, new GameStateUpdateTask { type = type });
    }
}

public static class GameStateUpdateTasksUtility
{
    public static GameStateArchetypesStorage GetArchetypeStorage() => default;
}
