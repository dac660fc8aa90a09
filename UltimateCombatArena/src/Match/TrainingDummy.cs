/*
 * Runs one hub dummy driven by Tick, which the owner calls each frame with a wanted flag. Tick
 * despawns the dummy when it isn't wanted, respawns it after a pause when it is dead, pulls it
 * back onto its spot and refills its health. OnHit makes each landed hit non-lethal and records
 * when each non-minion master last hit it, and HelperMayAttack reads those times. Spawn sets the
 * static _current and _active fields and Despawn clears them, so the static checks only see the
 * dummy that is live now. The counters only go up, for logging.
 */
using System.Collections.Generic;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Content;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Diagnostics;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace UltimateCombatArena.Match;

/// <summary>
/// A training dummy in the hub: a golem body with huge health that takes no lethal hits,
/// heals when hurt, and is put back on its spot when it strays.
/// </summary>
internal sealed class TrainingDummy
{
    public const string BodyPath = "RoR2/Base/Characters/Golem/GolemBody.prefab";
    public const string NameToken = "UCA_DUMMY_NAME";
    public const float MaxHealth = 1_000_000f;
    public const float ModelScale = 0.35f;

    /// <summary>
    /// Checks both C# null and Unity's destroyed state, so a destroyed body reads as null.
    /// </summary>
    public static CharacterBody? Current => _current != null && _current ? _current : null;

    public CharacterBody? Body => _body != null && _body ? _body : null;

    /// <summary>
    /// Gives 0 when there is no body or no network identity.
    /// </summary>
    public uint NetId => Body?.GetComponent<NetworkIdentity>() is { } network && network ? network.netId.Value : 0u;

    public int Spawned { get; private set; }

    public int PutBack { get; private set; }

    public int Refills { get; private set; }

    public int Hits { get; private set; }

    public static bool Is(HealthComponent? health) => Current is { } dummy && health != null && health && health.gameObject == dummy.gameObject;

    public static bool IsBody(GameObject? obj) => Current is { } dummy && obj != null && obj && obj == dummy.gameObject;

    /// <summary>
    /// Makes a landed hit non-lethal and records who landed it.
    /// </summary>
    public void OnHit(DamageInfo damageInfo)
    {
        // OR adds NonLethal and keeps the damage type flags the hit already had.
        damageInfo.damageType |= DamageType.NonLethal;
        // Restarts the quiet timer, so Tick's two-second refill waits for a pause in the hits.
        _sinceHit = 0f;
        Hits++;
        // Record when each master that is not someone's minion last hit it.
        var attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
        var master = attackerBody != null && attackerBody ? attackerBody.master : null;
        if (master != null && master)
        {
            // Masters that have an owner master (minions) are not recorded; only direct hits by
            // top-level masters set a time.
            if (!master.minionOwnership || !master.minionOwnership.ownerMaster)
                _lastHitTimes[master] = Time.time;
        }
    }

    /// <summary>
    /// Whether a helper may attack the dummy, judged by when its root owner last hit it.
    /// </summary>
    public static bool HelperMayAttack(CharacterMaster? helper)
    {
        // Goes through the static active instance, so false is returned whenever no dummy is
        // spawned.
        var dummy = _active;
        if (dummy is null || helper is null || !helper) return false;
        var owner = OwnershipService.RootOwner(helper);
        // Passes null when the root owner has no recorded hit; the rule for the time itself is in
        // HubLayout.
        return HubLayout.HelperMayAttackDummy(
            owner is not null && dummy._lastHitTimes.TryGetValue(owner, out var at) ? at : null,
            Time.time);
    }

    /// <summary>Keeps it where it is and alive.</summary>
    public void Tick(float dt, bool wanted)
    {
        var hub = ArenaWorld.Hub;
        // Resetting the wait to 0 means that when the dummy is wanted again, the first tick spawns
        // it at once.
        if (!wanted || hub is null || !hub.Root)
        {
            Despawn();
            _respawnWait = 0f;
            return;
        }
        var health = Body?.healthComponent;
        if (health is null || !health || !health.alive)
        {
            // Dead or gone: a fresh one on the spot, then a pause before the next try.
            _respawnWait -= dt;
            // After a spawn, 3 seconds must pass before the next attempt; at a dt of 0.02 that is
            // 150 ticks.
            if (_respawnWait <= 0f)
            {
                Despawn();
                Spawn(hub);
                _respawnWait = 3f;
            }
            return;
        }

        // The spot is recomputed each tick from the hub origin, so it follows the hub if the hub
        // moves.
        var mark = SpotOf(hub);
        var body = Body;
        var feet = body.footPosition;
        if (HubLayout.DummyStrayed(
            new Core.Arenas.Vec3(mark.x, mark.y, mark.z),
            new Core.Arenas.Vec3(feet.x, feet.y, feet.z)))
        {
            // Back onto its spot when something pushed it away.
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            // The dummy is forced out of any vehicle, and the move counts as one put-back.
            TeleportHelper.TeleportBody(new TeleportHelper.TeleportBodyArgs
            {
                body = body,
                targetPosition = mark,
                targetRotation = Quaternion.identity,
                forceOutOfVehicle = true,
            });
            PutBack++;
        }

        // && binds tighter than ||, so a refill happens when the dummy has been quiet for 2
        // seconds and is hurt, or at any time below half. With 1,000,000 full health, 400,000
        // health refills at once.
        _sinceHit += dt;
        // Full health again after two quiet seconds, or at once below half.
        if (_sinceHit >= 2f && health.health < health.fullHealth
            || health.health < health.fullHealth * 0.5f)
        {
            health.Networkhealth = health.fullHealth;
            Refills++;
        }
    }

    /// <summary>Removes it from the world.</summary>
    public void Despawn()
    {
        // Only the server destroys the networked object; elsewhere just the references are
        // cleared.
        if (_body != null && NetworkServer.active) NetworkServer.Destroy(_body.gameObject);
        _body = null;
        _current = null;
        _active = null;
        // Clearing the hit times means a new dummy starts with no recorded hits.
        _lastHitTimes.Clear();
    }

    /// <summary>
    /// Makes a fresh GolemBody into the lobby's dummy: dummy name, huge health, no health
    /// growth or regen. The caller still has to spawn it.
    /// </summary>
    public static void Configure(CharacterBody body)
    {
        body.baseNameToken = NameToken;
        body.baseMaxHealth = MaxHealth;
        // Zero growth per level keeps the maximum health at exactly MaxHealth whatever the level.
        body.levelMaxHealth = 0f;
        body.baseRegen = 0f;
        body.levelRegen = 0f;
        body.MarkAllStatsDirty();
    }

    /// <summary>Keeps the dummy's model at its small scale.</summary>
    public static void KeepSmall(GameObject? dummy)
    {
        var model = dummy != null && dummy ? dummy.GetComponent<ModelLocator>() : null;
        // Writes only when the scale differs, so repeated calls change nothing.
        if (model != null && model && !Mathf.Approximately(model.desiredModelScale, ModelScale))
            model.desiredModelScale = ModelScale;
    }

    public static Vector3 SpotOf(ArenaInstance hub) =>
        hub.Origin + ArenaBuilder.ToUnity(HubLayout.DummySpot(ArenaWorld.HubTemplate.SizeZ));

    private void Spawn(ArenaInstance hub)
    {
        var prefab = Prefab();
        if (prefab == null)
        {
            // With no prefab, the next try waits 60 seconds; Prefab caches the failed load, so
            // later tries also find nothing.
            _respawnWait = 60f;
            return;
        }

        // Placed half a unit above the spot, with no rotation.
        var obj = Object.Instantiate(prefab, SpotOf(hub) + Vector3.up * 0.5f, Quaternion.identity);
        var body = obj.GetComponent<CharacterBody>();
        Configure(body);
        if (body.teamComponent) body.teamComponent.teamIndex = TeamIndex.Monster;
        // No reward for killing it.
        var rewards = obj.GetComponent<DeathRewards>();
        if (rewards)
            Object.Destroy(rewards);
        // It cannot be frozen.
        foreach (var hurtState in obj.GetComponents<SetStateOnHurt>())
            hurtState.canBeFrozen = false;

        // The very large mass makes the dummy hard to push.
        if (body.characterMotor) body.characterMotor.mass = 100000f;
        // The body is spawned on the network before the static pointers are set, so the static
        // checks only see it after that.
        NetworkServer.Spawn(obj);
        _body = body;
        _current = body;
        _active = this;
        _sinceHit = 0f;
        Spawned++;
        Log.Info($"Training dummy spawned in the lobby ({body.name}, net id {NetId}).");
    }

    private static GameObject? Prefab()
    {
        // The load is tried only once and its result is cached even when null, so the warning is
        // logged at most once.
        if (!_prefabTried)
        {
            _prefabTried = true;
            _prefab = GameAssets.Load<GameObject>(BodyPath);
            if (_prefab == null)
                Log.Warning($"Training dummy: {BodyPath} is missing, the lobby has no dummy.");
        }

        return _prefab;
    }

    // When each master last hit the dummy.
    private readonly Dictionary<CharacterMaster, float> _lastHitTimes = new();
    private RoR2.CharacterBody? _body;
    private float _sinceHit;
    private float _respawnWait;
    private static GameObject? _prefab;
    private static bool _prefabTried;
    private static CharacterBody? _current;
    private static TrainingDummy? _active;
}
