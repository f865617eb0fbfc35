// Stand-in for the game's battle setup: builds the world (groups, systems, singletons, maps, queues) from a text map and spawns units, corpses and shots.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Components;
using Components.NativeContainerTrackers;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Skills;
using Components.Structs;
using ScriptableObjectDefinitions;
using Systems;
using Systems.ComponentSystemGroups;
using Systems.FightSystems;
using Systems.GameStateSystems;
using Systems.InputSystems;
using Systems.UnitDirectControl;
using Unity.Collections;
using Unity.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;
using static Components.Navigation;
using static Utility.EnumsStorage;

namespace Game;

public sealed class GameWorld : IDisposable
{
    public const float DeltaTime = 1f / 60f, WallHeight = 3f;

    public World World { get; }
    public EntityManager EntityManager => World.EntityManager;
    public GlobalMap FriendlyMap { get; }
    public GlobalMap EnemyMap { get; }
    public double ElapsedTime { get; private set; }

    readonly Dictionary<string, Entity> _names = new();
    NativeQueue<PathRequest> _friendlyQueue, _enemyQueue;
    NativeArray<float> _armorMatrix;
    NativeParallelHashMap<int, Entity> _prefabs;
    ResearchContainer _research;
    SkillsContainer _skills;
    EntityQuery _transforms;
    Entity _sessionTime;
    int _nextObjectId = 1;

    static readonly Type[] GroupTypes = { typeof(InputGroup), typeof(PhysicsSystemsGroup), typeof(FightGroup), typeof(PathFindingGroup) };
    static readonly Type[] SystemTypes =
    {
        typeof(GameCursorSystem), typeof(PlayerInputSystem), typeof(UnitCollisionSystem), typeof(ObjectSelectionSystem),
        typeof(AttackSearchSystem), typeof(UnitControlRangeAttackSystem), typeof(DealMeleeDamageSystem), typeof(DealRangeAttackSystem),
        typeof(ProjectileTrackSystem), typeof(SkillCastSystem), typeof(UnitControlMoveSystem), typeof(NavigationRequestSystem), typeof(PathFindingSystem),
        typeof(MoveSystem), typeof(BuildingPlacementSystem),
    };

    GameWorld(string[] mapRows)
    {
        World = new World("Default World");
        World.DefaultGameObjectInjectionWorld = World;
        var em = EntityManager;
        GameState.CommonState = new() { populationMaxValue = 100 };

        em.CreateEntity(typeof(GameRunningSingleton));
        _sessionTime = em.CreateEntity(typeof(CurrentSessionTimeSingleton));
        // Damage factor by armour (rows: Unarmored, Light, Heavy) and weapon (columns: Blade, Pierce, Blunt, Magic).
        _armorMatrix = new NativeArray<float>(new float[] { 1f, 1f, 1f, 1f, 1f, 0.8f, 1.1f, 1f, 0.7f, 0.5f, 1.3f, 1.2f }, Allocator.Persistent);
        var settings = em.CreateEntity(typeof(CurrentSettingsSingleton));
        em.SetComponentData(settings, new CurrentSettingsSingleton
        {
            globalSettings = new() { data = new GameWorldSettings { armorWeaponMatrixNative = _armorMatrix, waveMeleeEnemySettings = new() { searchRadiusOverride = 6f, searchRect = new float2(8f, 12f) } } }
        });
        em.AddComponentData(em.CreateEntity(), new ThreadRandomSingleton { Random = new ThreadRandom(0x2545F491u) });
        _prefabs = new NativeParallelHashMap<int, Entity>(16, Allocator.Persistent);
        em.AddComponentData(em.CreateEntity(), new PrefabsMapSingleton { prefabsMap = _prefabs });

        _research = ResearchContainer.Create();
        em.AddComponentData(em.CreateEntity(), new ResearchContainerSingleton { container = _research });
        SharedNativeContainersUtility.Register<ResearchContainerSingleton>(_research);
        _skills = SkillsContainer.Create();
        em.CreateEntity(typeof(SkillsContainerSingleton));
        SharedNativeContainersUtility.Register<SkillsContainerSingleton>(_skills);
        FriendlyMap = GlobalMap.FromRows(mapRows);
        EnemyMap = GlobalMap.FromRows(mapRows);
        em.CreateEntity(typeof(GlobalMapFriendlySingleton));
        em.CreateEntity(typeof(GlobalMapEnemySingleton));
        SharedNativeContainersUtility.Register<GlobalMapFriendlySingleton>(FriendlyMap);
        SharedNativeContainersUtility.Register<GlobalMapEnemySingleton>(EnemyMap);
        _friendlyQueue = new NativeQueue<PathRequest>(Allocator.Persistent);
        _enemyQueue = new NativeQueue<PathRequest>(Allocator.Persistent);
        SharedNativeQueue<PathRequest>.Register<PathRequestQueue>(_friendlyQueue);
        SharedNativeQueue<PathRequest>.Register<PathRequestQueueEnemy>(_enemyQueue);

        foreach (var t in GroupTypes) World.GetOrCreateSystem(t);
        foreach (var t in SystemTypes)
        {
            var system = World.GetOrCreateSystem(t);
            var group = t.GetCustomAttribute<UpdateInGroupAttribute>()?.GroupType ?? typeof(InputGroup);
            ((ComponentSystemGroup)World.GetExistingSystem(group)).AddSystemToUpdateList(system);
        }
        foreach (var t in GroupTypes) ((ComponentSystemGroup)World.GetExistingSystem(t)).SortSystems();

        _transforms = em.CreateEntityQuery(ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>(), ComponentType.ReadWrite<LocalToWorld>());
        BuildWalls(mapRows);
    }

    public static GameWorld Create(string[] mapRows) => new(mapRows);

    /// '#' cells become projectile obstacles, one box per horizontal run of cells.
    void BuildWalls(string[] rows)
    {
        var em = EntityManager;
        var root = em.CreateEntity(typeof(Translation), typeof(LocalToWorld));
        em.SetComponentData(root, new LocalToWorld { Value = float4x4.identity });
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++)
            {
                if (rows[r][c] != '#') continue;
                int start = c;
                while (c + 1 < rows[r].Length && rows[r][c + 1] == '#') c++;
                float2 a = FriendlyMap.CellCenter(new int2(start, r)), b = FriendlyMap.CellCenter(new int2(c, r));
                float cell = FriendlyMap.CellSize;
                var wall = em.CreateEntity(typeof(ProjectileObstacleBase), typeof(LocalToWorld), typeof(Parent));
                em.SetComponentData(wall, new ProjectileObstacleBase { enabled = true });
                em.SetComponentData(wall, new Parent { Value = root });
                em.SetComponentData(wall, new LocalToWorld
                {
                    Value = float4x4.TRS(new float3((a.x + b.x) / 2f, WallHeight / 2f, a.y), quaternion.identity, new float3(b.x - a.x + cell, WallHeight, cell))
                });
            }
    }

    /// kind: melee | ranged | healer | resurrector | citizen. hp: current health (-1 = the kind's maximum); power: powerLevel (-1 = the kind's).
    public Entity SpawnUnit(string name, bool enemy, string kind, float x, float z, float hp = -1, int power = -1)
    {
        var k = UnitKind.Get(kind);
        var em = EntityManager;
        var e = em.CreateEntity(typeof(Translation), typeof(Rotation), typeof(LocalToWorld), typeof(MoveHeading), typeof(AgentBase),
            typeof(AgentTarget), typeof(AgentStatus), typeof(AgentCache), typeof(UnitSizeBase), typeof(Health), typeof(HealthBase),
            typeof(ObjectId), typeof(ArmorData), typeof(UnitFightState));
        var unit = k.Unit;
        if (power >= 0) unit.powerLevel = power;
        float maxHp = hp > k.MaxHealth ? hp : k.MaxHealth;
        em.SetComponentData(e, new Translation { Value = new float3(x, 0f, z) });
        em.SetComponentData(e, new Rotation { Value = quaternion.identity });
        em.SetComponentData(e, new AgentBase { data = new() { speed = k.Speed } });
        em.SetComponentData(e, new AgentStatus { CurrentStatus = PathRequestStatus.NoTarget, PathId = -1 });
        em.SetComponentData(e, new AgentTarget { RequestPosition = new float2(x, z), TargetPosition = new float2(x, z) });
        em.SetComponentData(e, new UnitSizeBase { value = BlobAssetReference<UnitSizeBaseData>.Create(k.Size) });
        em.SetComponentData(e, new Health { currentHealth = hp >= 0 ? hp : maxHp });
        em.SetComponentData(e, new HealthBase { value = BlobAssetReference<HealthBaseData>.Create(new HealthBaseData { maxHealth = maxHp }) });
        em.SetComponentData(e, new ObjectId { value = _nextObjectId++ });
        em.SetComponentData(e, new ArmorData { type = k.Armor });
        if (enemy) em.AddComponentData(e, new Enemy { value = BlobAssetReference<Enemy.EnemyData>.Create(new Enemy.EnemyData { loiteringDelayTimeRange = new float2(2f, 5f) }) });
        if (k.Citizen) em.AddComponent<Citizen>(e);
        else
        {
            em.AddComponent<Unit>(e);
            em.AddComponentData(e, new UnitBase { value = BlobAssetReference<UnitBaseData>.Create(unit) });
            em.AddComponentData(e, new UnitSearchFilterState { currentFilter = UnitSearchFilter.Units });
            em.AddComponentData(e, new AttackCooldown { value = unit.attackRate });
            if (!enemy) GameState.CommonState.populationValue++;
        }
        switch (k.Role)
        {
            case UnitKind.Roles.Melee: em.AddComponent<MeleeUnit>(e); break;
            case UnitKind.Roles.Ranged:
                em.AddComponent<RangeUnit>(e);
                em.AddComponentData(e, new ProjectileDataBase { value = BlobAssetReference<ProjectileData>.Create(k.Projectile) });
                break;
            case UnitKind.Roles.Caster: em.AddComponent<CastOnlyUnit>(e); break;
        }
        if (k.Heals || k.Raises) AddSkills(e, enemy, k);
        SyncTransform(e);
        _names[name] = e;
        return e;
    }

    /// Casters carry SkillsData (auto-cast on) and a caster tag; the skill's settings go to the skills container.
    void AddSkills(Entity e, bool enemy, UnitKind k)
    {
        var em = EntityManager;
        var skill = k.Heals ? UnitSkillType.Heal : enemy ? UnitSkillType.EnemyResurrection : UnitSkillType.AllyResurrection;
        em.AddComponentData(e, new SkillsData { autoCastSkills = skill });
        if (k.Heals)
        {
            em.AddComponent<Healer>(e);
            _skills.SetSkill(e, skill, new HealerSkill { castRangeMax = k.CastRange, cooldown = k.Cooldown });
        }
        else if (enemy)
        {
            em.AddComponent<EnemyResurrector>(e);
            _skills.SetSkill(e, skill, new EnemyResurrectionSkill { castRangeMax = k.CastRange, cooldown = k.Cooldown });
        }
        else
        {
            em.AddComponent<PlayerResurrector>(e);
            _skills.SetSkill(e, skill, new PlayerResurrectionSkill { castRangeMax = k.CastRange, cooldown = k.Cooldown });
        }
    }

    /// A melee unit's body that a resurrector can raise (dead, and processed by the game's death pass).
    public Entity SpawnCorpse(string name, bool enemy, float x, float z)
    {
        var e = SpawnUnit(name, enemy, "melee", x, z, hp: 0f);
        if (!enemy) GameState.CommonState.populationValue--;
        EntityManager.AddComponentData(e, new Dead((float)ElapsedTime, false));
        EntityManager.AddComponent<DeadProcessed>(e);
        return e;
    }

    /// The game asks a path for the unit: stamps the request on its agent and queues it on its side's queue.
    public void Order(Entity e, float2 to)
    {
        var em = EntityManager;
        var target = em.GetComponentData<AgentTarget>(e);
        var status = em.GetComponentData<AgentStatus>(e);
        default(Navigation).Request(to, ref target, ref status);
        em.SetComponentData(e, target);
        em.SetComponentData(e, status);
        (em.HasComponent<Enemy>(e) ? _enemyQueue : _friendlyQueue).Enqueue(new PathRequest
        {
            agent = e, from = em.GetComponentData<Translation>(e).Value.xz, to = to, requestFrame = status.RequestFrame
        });
    }

    /// `show path`: the unit's path id, its side's cached routes and fields, each region of its route with
    /// the field keyed for it (goal cell, or the region it leads to), and that field's forces in the unit's
    /// region, highest z first: arrows, '.' no force, '@' the unit, '#' no region, '+' another region.
    public string DescribePath(string name)
    {
        var em = EntityManager;
        var e = _names[name];
        var map = em.HasComponent<Enemy>(e) ? EnemyMap : FriendlyMap;
        int id = em.GetComponentData<AgentStatus>(e).PathId, size = map.PlayableMapRealSize;
        var sb = new StringBuilder($"{name} path {id} (side: {map.UniqueIdMap.Count()} routes, {map.RegionFields.Count} fields) route:");
        if (map.UniqueRequestIdRegion.TryGetFirstValue(id, out int r, out var it))
            do sb.Append(map.RequestKeyToFlowFieldKey.TryGetValue(new PathKey { regionId = r, uniqueRequestId = id }, out var k) && k.isGoal
                ? $" {r}(goal cell {k.target % size},{k.target / size})" : $" {r}->{k.target}");
            while (map.UniqueRequestIdRegion.TryGetNextValue(out r, ref it));
        float2 p = em.GetComponentData<Translation>(e).Value.xz;
        int here = map.GetRegionIdByPosition(p);
        var at = new int2((int)math.floor(p.x / map.CellSize), (int)math.floor(p.y / map.CellSize)) + map.PlayableMapRealSizeHalf;
        if (!map.Regions.TryGetValue(here, out var reg) || !map.RequestKeyToFlowFieldKey.TryGetValue(new PathKey { regionId = here, uniqueRequestId = id }, out var key)
            || !map.RegionFields.TryGetField(key, out var field)) return sb.Append($"; no field at cell ({at.x},{at.y}) region {here}").ToString();
        sb.Append($"; at cell ({at.x},{at.y}) region {here}, box ({reg.minBounds.x},{reg.minBounds.y})-({reg.maxBounds.x},{reg.maxBounds.y}):");
        for (int y = reg.RegionHeight - 1; y >= 0; y--)
        {
            sb.Append("\n  ");
            for (int x = 0; x < reg.RegionWidth; x++)
            {
                int2 c = reg.minBounds + new int2(x, y);
                float2 f = field.GetForce(y * reg.RegionWidth + x);
                int cr = map.PlayableRealMap[c.y * size + c.x];
                sb.Append(c.x == at.x && c.y == at.y ? '@' : cr <= 0 ? '#' : cr != here ? '+' : f.Equals(float2.zero) ? '.'
                    : "\u2192\u2197\u2191\u2196\u2190\u2199\u2193\u2198"[((int)MathF.Round(MathF.Atan2(f.y, f.x) / (MathF.PI / 4)) + 8) % 8]);
            }
        }
        return sb.ToString();
    }

    /// The unit walks with this velocity (units/s) until stopped; any path it followed is dropped.
    public void SetHeading(Entity e, float2 velocity)
    {
        var em = EntityManager;
        var target = em.GetComponentData<AgentTarget>(e);
        var status = em.GetComponentData<AgentStatus>(e);
        default(Navigation).ForceStop(ref target, ref status);
        em.SetComponentData(e, target);
        em.SetComponentData(e, status);
        var heading = em.GetComponentData<MoveHeading>(e);
        heading.lastHeading = velocity;
        heading.speed = math.length(velocity);
        em.SetComponentData(e, heading);
    }

    /// A projectile (named "SHOOTER.shot") has just left the shooter's weapon on the arc aimed at the target's current position.
    public Entity Shoot(Entity shooter, Entity target)
    {
        var em = EntityManager;
        float3 muzzle = em.GetComponentData<Translation>(shooter).Value + new float3(0f, 1f, 0f);
        float3 aim = em.GetComponentData<Translation>(target).Value;
        float speed = UnitKind.ProjectileSpeed;
        float2 flat = aim.xz - muzzle.xz;
        float dist = math.max(math.length(flat), 0.01f), time = dist / speed;
        float gravity = 0f, vy = 0f;
        UtilityMethods.CalculateGravityAndYVelocity(ref gravity, ref vy, muzzle.y, aim.y, math.max(muzzle.y, aim.y) + 0.15f * dist + 0.25f, time);
        var projectile = em.CreateEntity(typeof(Translation), typeof(ProjectileFlyData));
        em.SetComponentData(projectile, new Translation { Value = muzzle });
        em.SetComponentData(projectile, new ProjectileFlyData
        {
            sourceEntity = shooter, spawnPosition = muzzle, gravity = gravity,
            velocity = new float3(flat.x / dist * speed, vy, flat.y / dist * speed), unitSkillType = UnitSkillType.None
        });
        var cooldown = em.HasComponent<AttackCooldown>(shooter) ? em.GetComponentData<AttackCooldown>(shooter) : default;
        cooldown.value = 0f;
        cooldown.fixedShootTargetPoint = aim;
        cooldown.fixedProjectileSpeed = speed;
        em.AddComponentData(shooter, cooldown);
        em.AddComponentData(shooter, new FightTarget(target));
        _names[NameOf(shooter) + ".shot"] = projectile;
        return projectile;
    }

    /// The game's collision pass snaps the unit by delta in the next frame.
    public void Shove(Entity e, float2 delta) => UnitCollisionSystem.Shove(e, delta);

    public Entity this[string name] => _names[name];
    public string NameOf(Entity e) => e == Entity.Null ? "-" : _names.FirstOrDefault(p => p.Value == e).Key ?? e.ToString();

    /// One line for the `show` command.
    public string Describe(string name)
    {
        if (!_names.TryGetValue(name, out var e) || !EntityManager.Exists(e)) return name + ": no such unit";
        var em = EntityManager;
        var sb = new StringBuilder(name);
        var p = em.GetComponentData<Translation>(e).Value;
        sb.Append($" pos=({p.x:0.00},{p.z:0.00})");
        if (em.HasComponent<ProjectileFlyData>(e)) { var f = em.GetComponentData<ProjectileFlyData>(e); sb.Append($" y={p.y:0.00} velocity=({f.velocity.x:0.00},{f.velocity.y:0.00},{f.velocity.z:0.00}) gravity={f.gravity:0.00}"); }
        if (em.HasComponent<Health>(e)) sb.Append($" hp={em.GetComponentData<Health>(e).currentHealth:0.#}");
        if (em.HasComponent<FightTarget>(e)) sb.Append(" target=" + NameOf(em.GetComponentData<FightTarget>(e).Target));
        if (em.HasComponent<CastTarget>(e)) { var c = em.GetComponentData<CastTarget>(e); sb.Append($" cast={NameOf(c.target)}/{c.skillType}"); }
        if (em.HasComponent<AgentStatus>(e))
        {
            var s = em.GetComponentData<AgentStatus>(e);
            var t = em.GetComponentData<AgentTarget>(e);
            sb.Append($" path={s.PathId}/{s.CurrentStatus}{(s.RequestInProgress ? "+req" : "")} to=({t.TargetPosition.x:0.00},{t.TargetPosition.y:0.00})");
        }
        if (em.HasComponent<MoveHeading>(e)) { var h = em.GetComponentData<MoveHeading>(e); if (h.speed > 0) sb.Append($" heading=({h.lastHeading.x:0.00},{h.lastHeading.y:0.00})"); }
        if (em.HasComponent<UnitFightState>(e)) { var f = em.GetComponentData<UnitFightState>(e).flags; if (f != 0) sb.Append(" state=" + f.ToString().Replace(", ", "|")); }
        foreach (var (flag, has) in new[] { ("InFight", em.HasComponent<InFight>(e)), ("InCast", em.HasComponent<InCast>(e)), ("Dead", em.HasComponent<Dead>(e)),
            ("HealCooldown", em.HasComponent<HealSkillData>(e)), ("RaiseCooldown", em.HasComponent<EnemyResurrectionSkillData>(e) || em.HasComponent<PlayerResurrectionSkillData>(e)) })
            if (has) sb.Append(' ').Append(flag);
        return sb.ToString();
    }

    /// One game frame of the world: time +1/60 s, session time, transforms, then every system group.
    public void Update()
    {
        ElapsedTime += DeltaTime;
        World.SetTime(new TimeData(ElapsedTime, DeltaTime));
        EntityManager.SetComponentData(_sessionTime, new CurrentSessionTimeSingleton { elapsedTime = (float)ElapsedTime });
        using (var entities = _transforms.ToEntityArray(Allocator.Temp))
            foreach (var e in entities) SyncTransform(e);
        World.Update();
    }

    void SyncTransform(Entity e)
    {
        var em = EntityManager;
        // LocalToWorld is built here from Rotation and Translation only, and Update does this
        // before the systems run. Unity's transform systems, which this world never creates, would
        // also apply Scale and a Parent's matrix.
        em.SetComponentData(e, new LocalToWorld { Value = new float4x4(em.GetComponentData<Rotation>(e).Value, em.GetComponentData<Translation>(e).Value) });
    }

    public void Dispose()
    {
        if (World.IsCreated) World.Dispose();
        FriendlyMap.Dispose();
        EnemyMap.Dispose();
        _friendlyQueue.Dispose();
        _enemyQueue.Dispose();
        _armorMatrix.Dispose();
        _prefabs.Dispose();
        _research.Dispose();
    }
}

/// Host group for input and cursor systems; updates first.
public class InputGroup : ComponentSystemGroup { }
