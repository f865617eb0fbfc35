// Stand-in for the game's skill systems: a started cast takes effect (heal the target, raise the nearest corpse) and skill cooldowns run out.
using Components;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.SharedContainerSingletons;
using Components.Skills;
using Systems;
using Systems.ComponentSystemGroups;
using Systems.FightSystems;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;

namespace Game;

[UpdateInGroup(typeof(FightGroup))]
[UpdateAfter(typeof(DealRangeAttackSystem))]
public class SkillCastSystem : SystemBaseSimulation
{
    public const float HealAmount = 25f;
    EntityQuery _casting, _corpses, _heal, _enemyRaise, _playerRaise;

    protected override void OnCreateSimulation()
    {
        _casting = GetEntityQuery(new EntityQueryDesc
        {
            All = new[] { ComponentType.ReadOnly<InCast>(), ComponentType.ReadOnly<CastTarget>(), ComponentType.ReadOnly<Translation>() },
            None = new[] { ComponentType.ReadOnly<Dead>() }
        });
        _corpses = GetEntityQuery(ComponentType.ReadOnly<DeadProcessed>(), ComponentType.ReadOnly<Translation>());
        _heal = GetEntityQuery(ComponentType.ReadWrite<HealSkillData>());
        _enemyRaise = GetEntityQuery(ComponentType.ReadWrite<EnemyResurrectionSkillData>());
        _playerRaise = GetEntityQuery(ComponentType.ReadWrite<PlayerResurrectionSkillData>());
    }

    protected override void OnUpdateSimulation()
    {
        var em = EntityManager;
        var skills = SkillsUtility.InitializeRead(this, SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(this));
        using (var casters = _casting.ToEntityArray(Allocator.Temp))
            foreach (var e in casters)
            {
                var cast = em.GetComponentData<CastTarget>(e);
                if (cast.skillType == EnumsStorage.UnitSkillType.Heal) Heal(cast.target, HealAmount);
                else if (cast.skillType == EnumsStorage.UnitSkillType.EnemyResurrection)
                {
                    var s = new EnemyResurrectionSkill();
                    skills.GetSkillData(e, ref s);
                    Raise(e, s.castRangeMax + 1f, toEnemy: true);
                }
                else if (cast.skillType == EnumsStorage.UnitSkillType.AllyResurrection)
                {
                    var s = new PlayerResurrectionSkill();
                    skills.GetSkillData(e, ref s);
                    Raise(e, s.castRangeMax + 1f, toEnemy: false);
                }
                if (em.HasComponent<UnitFightState>(e))
                {
                    var state = em.GetComponentData<UnitFightState>(e);
                    state.RemoveState(EnumsStorage.UnitFightStates.Cast | EnumsStorage.UnitFightStates.CastInProgress);
                    em.SetComponentData(e, state);
                }
                ChangeCommandBuffer.RemoveComponent<InCast>(e);
                ChangeCommandBuffer.RemoveComponent<CastTarget>(e);
            }
        float dt = Time.DeltaTime;
        Tick(_heal, (HealSkillData d) => new(d.cooldown - dt), d => d.cooldown);
        Tick(_enemyRaise, (EnemyResurrectionSkillData d) => new(d.cooldown - dt), d => d.cooldown);
        Tick(_playerRaise, (PlayerResurrectionSkillData d) => new(d.cooldown - dt), d => d.cooldown);
    }

    void Heal(Entity target, float amount)
    {
        var em = EntityManager;
        if (!em.Exists(target) || !em.HasComponent<Health>(target) || em.HasComponent<Dead>(target)) return;
        float max = em.HasComponent<HealthBase>(target) ? em.GetComponentData<HealthBase>(target).value.Value.maxHealth : float.MaxValue;
        var h = em.GetComponentData<Health>(target);
        h.currentHealth = math.min(h.currentHealth + amount, max);
        em.SetComponentData(target, h);
    }

    /// The nearest corpse of the other side within range rises on the caster's side.
    void Raise(Entity caster, float range, bool toEnemy)
    {
        var em = EntityManager;
        float2 at = em.GetComponentData<Translation>(caster).Value.xz;
        Entity best = Entity.Null;
        float bestD = range * range;
        using (var corpses = _corpses.ToEntityArray(Allocator.Temp))
            foreach (var c in corpses)
            {
                float d = math.distancesq(at, em.GetComponentData<Translation>(c).Value.xz);
                if (em.HasComponent<Enemy>(c) != toEnemy && !em.HasComponent<Summoned>(c) && d <= bestD) { best = c; bestD = d; }
            }
        if (best == Entity.Null) return;
        ChangeCommandBuffer.RemoveComponent<Dead>(best);
        ChangeCommandBuffer.RemoveComponent<DeadProcessed>(best);
        ChangeCommandBuffer.AddComponent<Summoned>(best);
        if (toEnemy) ChangeCommandBuffer.AddComponent(best, new Enemy { value = BlobAssetReference<Enemy.EnemyData>.Create(new Enemy.EnemyData { loiteringDelayTimeRange = new float2(2f, 5f) }) });
        else ChangeCommandBuffer.RemoveComponent<Enemy>(best);
        if (em.HasComponent<HealthBase>(best))
            ChangeCommandBuffer.SetComponent(best, new Health { currentHealth = em.GetComponentData<HealthBase>(best).value.Value.maxHealth / 2f });
    }

    /// Cooldown components count down and go away at zero.
    void Tick<T>(EntityQuery query, System.Func<T, T> step, System.Func<T, float> left) where T : struct, IComponentData
    {
        var em = EntityManager;
        using var entities = query.ToEntityArray(Allocator.Temp);
        foreach (var e in entities)
        {
            var d = step(em.GetComponentData<T>(e));
            if (left(d) <= 0f) ChangeCommandBuffer.RemoveComponent<T>(e);
            else em.SetComponentData(e, d);
        }
    }
}
