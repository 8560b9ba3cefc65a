// Stand-in for the game's own classes (enemies, items, inventory, menus and HUD): only what src/ uses, plain.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using TMPro;
using Photon.Pun;

// ---------------------------------------------------------------- enemies

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyVision Vision;
    public bool HasVision;
    public EnemyOnScreen OnScreen;
    public bool HasOnScreen;
    public EnemyRigidbody Rigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyStateInvestigate StateInvestigate;
    public bool HasStateInvestigate;
    public Transform CenterTransform;
    public Vector3 TeleportPosition;

    public void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>();
        Vision = GetComponentInChildren<EnemyVision>(true);
        HasVision = Vision != null;
        OnScreen = GetComponentInChildren<EnemyOnScreen>(true);
        HasOnScreen = OnScreen != null;
        Rigidbody = GetComponentInChildren<EnemyRigidbody>(true);
        NavMeshAgent = GetComponentInChildren<EnemyNavMeshAgent>(true);
        StateInvestigate = GetComponentInChildren<EnemyStateInvestigate>(true);
        HasStateInvestigate = StateInvestigate != null;
        CenterTransform = transform;
    }

    // A player joined: the vision and on-screen tables get an entry for it.
    public void PlayerAdded(int photonID)
    {
        if (HasVision && Vision != null) Vision.PlayerAdded(photonID);
        if (HasOnScreen && OnScreen != null) OnScreen.PlayerAdded(photonID);
    }

    public void EnemyTeleported(Vector3 _teleportPosition)
    {
        transform.position = _teleportPosition;
        if (Rigidbody != null) Rigidbody.transform.position = _teleportPosition;
        if (NavMeshAgent != null && NavMeshAgent.Agent != null) NavMeshAgent.Agent.Warp(_teleportPosition);
    }

    // Teleports to a random level point at least minDistance from the nearest player.
    public LevelPoint TeleportToPoint(float minDistance)
    {
        List<LevelPoint> points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null) return null;
        List<LevelPoint> far = new List<LevelPoint>();
        foreach (LevelPoint point in points)
        {
            if (point != null && SemiFunc.PlayerNearestDistance(point.transform.position) >= minDistance) far.Add(point);
        }
        if (far.Count == 0) return null;
        LevelPoint chosen = far[UnityEngine.Random.Range(0, far.Count)];
        TeleportPosition = chosen.transform.position;
        EnemyTeleported(TeleportPosition);
        return chosen;
    }
}

public class EnemyParent : MonoBehaviour
{
    public Enemy Enemy;
    public bool SetupDone;
    public bool Spawned;
    public float SpawnedTimer;
    public float DespawnedTimer;
    public LevelPoint firstSpawnPoint;
    public bool firstSpawnPointUsed;

    public void Awake()
    {
        Enemy = GetComponentInChildren<Enemy>(true);
        if (EnemyDirector.instance != null && !EnemyDirector.instance.enemiesSpawned.Contains(this))
            EnemyDirector.instance.enemiesSpawned.Add(this);
    }

    // Out for DespawnedTimer, then in for SpawnedTimer, once set up. It is set up once the level is
    // generated: the director picks its first spawn point then.
    public void Update()
    {
        if (!SetupDone)
        {
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || EnemyDirector.instance == null) return;
            EnemyDirector.instance.FirstSpawnPointAdd(this);
            SetupDone = true;
            return;
        }
        if (Spawned)
        {
            SpawnedTimer -= Time.deltaTime;
            if (SpawnedTimer <= 0f) Despawn();
        }
        else
        {
            DespawnedTimer -= Time.deltaTime;
            if (DespawnedTimer <= 0f) Spawn();
        }
    }

    public void Spawn()
    {
        Spawned = true;
        SpawnedTimer = 300f;
        if (Enemy == null) return;
        if (Enemy.gameObject != gameObject) Enemy.gameObject.SetActive(true);
        if (!firstSpawnPointUsed && firstSpawnPoint != null)
        {
            firstSpawnPointUsed = true;
            Enemy.TeleportPosition = firstSpawnPoint.transform.position;
            Enemy.EnemyTeleported(Enemy.TeleportPosition);
        }
        else
        {
            SemiFunc.EnemySpawn(Enemy);
        }
    }

    public void Despawn()
    {
        Spawned = false;
        DespawnedTimer = 120f * (EnemyDirector.instance != null ? EnemyDirector.instance.despawnedTimeMultiplier : 1f);
        if (Enemy != null && Enemy.gameObject != gameObject) Enemy.gameObject.SetActive(false);
    }

    public void DisableDecrease(float _time)
    {
        DespawnedTimer = Mathf.Max(0f, DespawnedTimer - _time);
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public List<EnemySetup> enemyListCurrent = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public int amountCurve1Value;
    public int amountCurve2Value;
    public int amountCurve3Value;
    public float despawnedTimeMultiplier = 1f;
    public int totalAmount;
    // Steam ids of the players no enemy sees.
    public List<string> debugNoVision = new List<string>();

    public void Awake()
    {
        instance = this;
    }

    // Draws amountCurveNValue random entries from each tier.
    public void AmountSetup()
    {
        enemyListCurrent.Clear();
        Pick(enemiesDifficulty1, amountCurve1Value);
        Pick(enemiesDifficulty2, amountCurve2Value);
        Pick(enemiesDifficulty3, amountCurve3Value);
        totalAmount = enemyListCurrent.Count;
    }

    private void Pick(List<EnemySetup> tier, int amount)
    {
        for (int i = 0; i < amount && tier.Count > 0; i++)
        {
            EnemySetup setup = tier[UnityEngine.Random.Range(0, tier.Count)];
            enemyListCurrent.Add(setup);
            enemyList.Add(setup);
        }
    }

    // The enemy's first spawn point: the level point farthest from every player.
    public void FirstSpawnPointAdd(EnemyParent _enemyParent)
    {
        List<LevelPoint> points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null || _enemyParent == null) return;
        LevelPoint best = null;
        float bestDistance = -1f;
        foreach (LevelPoint point in points)
        {
            if (point == null) continue;
            float nearest = float.MaxValue;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (player == null) continue;
                nearest = Mathf.Min(nearest, Vector3.Distance(point.transform.position, player.transform.position));
            }
            if (nearest > bestDistance)
            {
                bestDistance = nearest;
                best = point;
            }
        }
        _enemyParent.firstSpawnPoint = best;
    }

    // Every spawned enemy within radius investigates position.
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly)
    {
        foreach (EnemyParent parent in enemiesSpawned)
        {
            if (parent == null || !parent.Spawned || parent.Enemy == null || !parent.Enemy.HasStateInvestigate) continue;
            if (Vector3.Distance(parent.Enemy.transform.position, position) <= radius)
                parent.Enemy.StateInvestigate.Set(position, pathfindOnly);
        }
    }
}

public class EnemySetup : MonoBehaviour
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public class EnemyVision : MonoBehaviour
{
    public float VisionDistance = 20f;
    // Player view id -> whether this enemy sees that player now.
    public Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();
    public Action onVisionTriggered;

    public void Start()
    {
        StartCoroutine(Vision());
    }

    public void PlayerAdded(int photonID)
    {
        VisionTriggered[photonID] = false;
    }

    // Once a frame: which players are in sight. Crouching halves the range, crawling quarters it,
    // and a tumbling player is not seen.
    public IEnumerator Vision()
    {
        while (true)
        {
            if (GameDirector.instance != null)
            {
                foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
                {
                    if (player == null || player.isDisabled || player.photonView == null) continue;
                    int id = player.photonView.ViewID;
                    float range = VisionDistance;
                    if (player.isCrouching) range *= 0.5f;
                    if (player.isCrawling) range *= 0.25f;
                    if (player.isTumbling) range = 0f;
                    bool ignored = EnemyDirector.instance != null && EnemyDirector.instance.debugNoVision.Contains(player.steamID);
                    Vector3 target = player.PlayerVisionTarget != null && player.PlayerVisionTarget.VisionTransform != null
                        ? player.PlayerVisionTarget.VisionTransform.position : player.transform.position;
                    bool seen = !ignored && Vector3.Distance(transform.position, target) <= range
                        && !Physics.Linecast(transform.position, target, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
                    VisionTriggered[id] = seen;
                    if (seen && onVisionTriggered != null) onVisionTriggered();
                }
            }
            yield return null;
        }
    }
}

public class EnemyOnScreen : MonoBehaviour
{
    // Player view id -> whether this enemy is on that player's screen.
    public Dictionary<int, bool> OnScreen = new Dictionary<int, bool>();

    public void PlayerAdded(int photonID)
    {
        OnScreen[photonID] = false;
    }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public bool investigateTriggered;
    public Vector3 investigatePosition;
    public bool investigatePathfindOnly;

    public void Set(Vector3 position, bool pathfindOnly)
    {
        investigateTriggered = true;
        investigatePosition = position;
        investigatePathfindOnly = pathfindOnly;
    }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float overrideSpeed;
    public float overrideAcceleration;
    public float overrideTimer;

    public void Awake()
    {
        Agent = GetComponent<NavMeshAgent>();
    }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideSpeed = speed;
        overrideAcceleration = acceleration;
        overrideTimer = time;
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public float overrideMountedGrabTimer;

    public void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    public void OverrideMountedGrab(float time)
    {
        overrideMountedGrabTimer = time;
    }
}

public class EnemyCeilingEyeAnim : MonoBehaviour { }

public class EnemyBang : MonoBehaviour
{
    public enum State { Idle, Patrol, Investigate, Attack, Inspect, Fuse, Destroy }

    public Enemy enemy;
    public PhotonView photonView;
    public State currentState;
    public bool stateImpulse;
    public bool fuseActive;
    public float fuseLerp;
    public int directorIndex = -1;

    public void Awake()
    {
        enemy = GetComponentInParent<Enemy>();
        photonView = GetComponent<PhotonView>();
    }

    public void Start()
    {
        if (enemy != null && enemy.HasVision && enemy.Vision != null) enemy.Vision.onVisionTriggered += OnVision;
        EnemyBangDirector director = EnemyBangDirector.instance;
        if (director != null)
        {
            directorIndex = director.destinations.Count;
            director.destinations.Add(transform.position);
        }
    }

    // Lights the fuse when a player comes within 3 m.
    public void Update()
    {
        if (currentState == State.Idle || currentState == State.Patrol)
        {
            PlayerAvatar near = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(3f, transform.position);
            if (near != null) UpdateState(State.Fuse);
        }
        FuseLogic();
    }

    public void UpdateState(State _state)
    {
        if (currentState == _state) return;
        currentState = _state;
        stateImpulse = true;
        if (_state == State.Fuse) fuseActive = true;
    }

    public void OnVision()
    {
        if (currentState == State.Idle || currentState == State.Patrol) UpdateState(State.Investigate);
    }

    // True when a wall stands between the head and the director's attack position.
    public bool VisionBlocked()
    {
        if (EnemyBangDirector.instance == null) return false;
        return Physics.Linecast(transform.position, EnemyBangDirector.instance.attackPosition, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
    }

    // A lit fuse fills in 15 s, then the head explodes.
    public void FuseLogic()
    {
        if (!fuseActive) return;
        fuseLerp = Mathf.Clamp01(fuseLerp + Time.deltaTime / 15f);
        if (fuseLerp >= 1f)
        {
            fuseActive = false;
            ExplodeRPC();
            UpdateState(State.Destroy);
        }
    }

    [PunRPC]
    public void ExplodeRPC()
    {
        ParticleScriptExplosion explosion = GetComponent<ParticleScriptExplosion>();
        if (explosion != null) explosion.Spawn(transform.position, 1f, 50, 100);
    }
}

public class EnemyBangDirector : MonoBehaviour
{
    public enum State { Nothing, Retreat }

    public static EnemyBangDirector instance;
    public bool setup;
    public State currentState;
    public List<Vector3> destinations = new List<Vector3>();
    public Vector3 attackPosition;
    public Vector3 attackVisionPosition;
    public bool playerTargetCrawling;

    public void Awake()
    {
        instance = this;
    }

    public void Start()
    {
        setup = true;
    }
}

public class ParticleScriptExplosion : MonoBehaviour
{
    // Hurts every player within size * 2 m of position; enemyDamage would go to enemies, none are modelled.
    public void Spawn(Vector3 position, float size, int damage, int enemyDamage)
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(size * 2f, position))
        {
            if (player != null && player.playerHealth != null) player.playerHealth.Hurt(damage, false, -1, false);
        }
    }
}

public class MuseumMegaSemiBot : MonoBehaviour
{
    public Collider activationBox;
    public Collider botRoom;

    public bool PlayerInActivationBox(PlayerAvatar _player)
    {
        return _player != null && activationBox != null && activationBox.bounds.Contains(_player.transform.position);
    }

    public bool PlayerInBotRoom(PlayerAvatar _player)
    {
        return _player != null && botRoom != null && botRoom.bounds.Contains(_player.transform.position);
    }
}

public class HurtCollider : MonoBehaviour
{
    public enum BreakImpact { None }

    public bool playerLogic = true;
    public int playerDamage;
    public float playerDamageCooldown;
    public bool playerKill;
    public float playerTumbleTime;
    public float playerTumbleForce;
    public float playerTumbleTorque;
    public float playerStunTime;
    public float playerHitForce;
    public bool playerRayCast;
    public PlayerAvatar playerCausingHurtOverride;
    public float hitSpread;
    public bool enemyLogic = true;
    public bool physLogic = true;
    public bool physDestroy;
    public bool physHingeDestroy;
    public bool physHingeBreak;
    public float physHitForce;
    public float physHitTorque;
    public BreakImpact physImpact;

    // Damages the player (without playerKill, never below 1 health), tumbles it when playerTumbleTime
    // is set, and pushes it away from the collider through the controller the caller owns.
    public void PlayerHurt(PlayerAvatar _player)
    {
        if (!playerLogic || _player == null) return;
        if (_player.playerHealth != null && playerDamage > 0)
            _player.playerHealth.Hurt(playerKill ? playerDamage : Mathf.Min(playerDamage, _player.playerHealth.health - 1), false, -1, false);
        if (playerTumbleTime > 0f && _player.tumble != null) _player.tumble.TumbleRequest(true, false);
        if (playerHitForce > 0f && _player.photonView != null && _player.photonView.IsMine && PlayerController.instance != null)
            PlayerController.instance.ForceImpulse((_player.transform.position - transform.position).normalized * playerHitForce);
    }
}

public class SlowProjectile : MonoBehaviour
{
    public GameObject spawner;
    public bool useExplosion = true;
    public bool useAreaOfEffect;
    public PrefabRef prefabToInstantiateOnHit;
    public HurtCollider hurtCollider;
    public bool destroyed;
    public Vector3 lastPosition;
    public PhotonView photonView;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        lastPosition = transform.position;
    }

    public void Update()
    {
        CollisionCheck();
    }

    // A wall between the last and the current position ends the shot there.
    public void CollisionCheck()
    {
        if (destroyed) return;
        Vector3 travel = transform.position - lastPosition;
        if (travel.sqrMagnitude > 0f && Physics.Raycast(lastPosition, travel.normalized, out RaycastHit hit, travel.magnitude, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
        {
            DestroyRPC(hit.point, true, default);
            return;
        }
        lastPosition = transform.position;
    }

    public void OnHurtPlayer()
    {
        DestroyRPC(transform.position, true, default);
    }

    public void OnHurtOther()
    {
        DestroyRPC(transform.position, true, default);
    }

    [PunRPC]
    public void DestroyRPC(Vector3 _position, bool _effects, PhotonMessageInfo _info = default)
    {
        destroyed = true;
        transform.position = _position;
        Destroy(gameObject);
    }
}

// ---------------------------------------------------------------- items

public class PrefabRef
{
    public GameObject Prefab;
    public string ResourcePath;
    public string PrefabName => ResourcePath == null ? null : ResourcePath.Substring(ResourcePath.LastIndexOf('/') + 1);
}

public class Item : MonoBehaviour
{
    public string itemName;
    public PrefabRef prefab;
    public SemiFunc.itemType itemType;
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<Item> purchasedItems = new List<Item>();

    public void Awake()
    {
        instance = this;
    }
}

public class ItemAttributes : MonoBehaviour
{
    public string itemName;
    public string cachedItemName;
    public Sprite icon;
}

public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
    public bool isEquipping;
    public bool isUnequipping;
    public int equipSpot = -1;

    // Goes into the slot over the next frame.
    public void RequestEquip(int spot, int requestingPlayerId)
    {
        if (isEquipped || isEquipping) return;
        equipSpot = spot;
        isEquipping = true;
    }

    public void Update()
    {
        if (isEquipping)
        {
            isEquipping = false;
            isEquipped = true;
        }
        if (isUnequipping)
        {
            isUnequipping = false;
            isEquipped = false;
        }
    }
}

public class ItemBattery : MonoBehaviour
{
    public Transform batteryTransform;
    public float batteryLife = 100f;
    public bool autoDrain = true;
    public bool batteryActive;
    public int batteryBars = 6;

    public void Update()
    {
        BatteryLookAt();
    }

    // Keeps the battery indicator at its normal size (facing the camera is not modelled).
    public void BatteryLookAt()
    {
        if (batteryTransform != null) batteryTransform.localScale = Vector3.one;
    }

    public void BatteryToggle(bool toggle)
    {
        batteryActive = toggle;
    }

    public void DrainContinuous(float drainRate, float deltaTime)
    {
        batteryLife = Mathf.Max(0f, batteryLife - drainRate * deltaTime);
    }

    public void ReceiveCharge(float amount)
    {
        batteryLife = Mathf.Min(100f, batteryLife + amount);
    }

    // Only the indicator's flash; the life itself is set by the caller.
    public void TriggerSmallBatteryDeduction(float amount) { }
}

public class ItemMelee : MonoBehaviour
{
    public HurtCollider hurtCollider;
    public bool usesBatteryLogic = true;
    public float durabilityDrain = 5f;
    public float durabilityDrainOnEnemiesAndPVP = 5f;
    public float swingDetectSpeedMultiplier = 1f;

    // The swing arms the hurt collider.
    public void StateSwinging()
    {
        if (hurtCollider != null && !hurtCollider.gameObject.activeSelf) hurtCollider.gameObject.SetActive(true);
    }

    // A hit costs durabilityDrain of the battery.
    [PunRPC]
    public void EnemyOrPVPSwingHitRPC(bool _playerHit)
    {
        ItemBattery battery = GetComponent<ItemBattery>();
        if (usesBatteryLogic && battery != null) battery.batteryLife = Mathf.Max(0f, battery.batteryLife - durabilityDrain);
    }
}

public class ItemStaffVoid : MonoBehaviour
{
    public enum State { Idle, Casting }

    public State currentState;
    public float cameraPitch;
    public float lookUpProgress;
    public Color loadedColor;
    public Gradient emissionGradient;
    public Transform screenArrow;
    public Sound chargeUpSound;
    public Sound lightning01Sound;
    public Sound castSound;
    public Sound choir01Sound;
    public Sound choir02Sound;
    public Sound chargeUpSoundLoop;
    public Sound loadedLowSoundLoop;
    public Sound loadedHighSoundLoop;
    public Sound denySound;
    public Sound denySoundUI;

    public void Update()
    {
        SetCameraPitch();
        if (currentState == State.Casting) UpdateChargeShake();
    }

    public void SetCameraPitch()
    {
        cameraPitch = -90f * lookUpProgress;
    }

    // Camera shake is not modelled.
    public void UpdateChargeShake() { }

    public void ChargeImpact() { }

    public void OverrideLightAndCrystal(Color _color, float _intensity, float _range, float _crystalIntensity, float _lerpSpeed, float _time)
    {
        Light light = GetComponentInChildren<Light>(true);
        if (light == null) return;
        light.color = _color;
        light.intensity = _intensity;
        light.range = _range;
    }
}

public class ItemGunLaser : MonoBehaviour
{
    public SemiLaser semiLaser;
    public Sound soundInitialCrack;
    public Sound soundReload2;
}

public class ItemCartLaser : MonoBehaviour
{
    public SemiLaser semiLaser;
    public Sound soundBuildupStart;
    public Sound soundBuildupLoop;
}

public class SemiLaser : MonoBehaviour
{
    public HurtCollider hurtCollider;
    public float beamThickness = 1f;
    public Transform shootTransform;
    public Sound soundLaserStart;
    public Sound soundLaserStartGlobal;
    public Sound soundLaserEnd;
    public Sound soundLaserEndGlobal;
    public Sound soundLaserLoop;
    public Sound soundLaserHitStart;
    public Sound soundLaserHitEnd;
    public Sound soundLaserHitLoop;
    public Sound soundLaserGrace;

    // Draws the beam from start to end and puts the hurt collider at its end.
    public void LaserActive(Vector3 _startPosition, Vector3 _endPosition, bool _isHitting, float _shakeStrength, float _shakeDistanceMin, float _shakeDistanceMax)
    {
        LineRenderer line = GetComponentInChildren<LineRenderer>(true);
        if (line != null)
        {
            line.SetPosition(0, _startPosition);
            line.SetPosition(1, _endPosition);
        }
        if (hurtCollider != null) hurtCollider.transform.position = _endPosition;
    }
}

// ---------------------------------------------------------------- inventory

public class Inventory : MonoBehaviour
{
    public static Inventory instance;

    public void Awake()
    {
        instance = this;
    }

    public InventorySpot GetSpotByIndex(int index)
    {
        foreach (InventorySpot spot in FindObjectsByType<InventorySpot>(FindObjectsSortMode.None))
        {
            if (spot.inventorySpotIndex == index) return spot;
        }
        return null;
    }
}

public class InventorySpot : MonoBehaviour
{
    public enum SpotState { Empty, Occupied }

    public int inventorySpotIndex;
    public ItemEquippable CurrentItem;
    public SpotState currentState;
    public Image inventoryIcon;
    public Image noItem;
    public BatteryVisualLogic batteryVisualLogic;
    public float pingTimer;

    public void Update()
    {
        currentState = CurrentItem != null ? SpotState.Occupied : SpotState.Empty;
        if (pingTimer > 0f) pingTimer -= Time.deltaTime;
    }

    // The slot's key was pressed: an item in it comes out.
    public void HandleInput()
    {
        if (CurrentItem == null) return;
        CurrentItem.isUnequipping = true;
        CurrentItem = null;
        currentState = SpotState.Empty;
    }

    public bool IsOccupied()
    {
        return currentState == SpotState.Occupied;
    }

    public void SetEmoji(Sprite emoji)
    {
        if (inventoryIcon == null) return;
        inventoryIcon.sprite = emoji;
        inventoryIcon.enabled = true;
    }

    public void Ping(float scale, float speed, float time)
    {
        pingTimer = time;
    }
}

public class InventoryUI : MonoBehaviour
{
    public static InventoryUI instance;
    public InventorySpot[] inventorySpots;
    public TMP_Text[] bindingLabels;
    public float[] slotPositionsX;
    public string[] previousBindings;

    public void Awake()
    {
        instance = this;
    }

    public void Start()
    {
        LayoutSetup();
    }

    // The slots are the child spots in index order, each with its key label and x position.
    public void LayoutSetup()
    {
        List<InventorySpot> spots = new List<InventorySpot>(GetComponentsInChildren<InventorySpot>(true));
        spots.Sort((a, b) => a.inventorySpotIndex.CompareTo(b.inventorySpotIndex));
        inventorySpots = spots.ToArray();
        bindingLabels = new TMP_Text[inventorySpots.Length];
        slotPositionsX = new float[inventorySpots.Length];
        for (int i = 0; i < inventorySpots.Length; i++)
        {
            bindingLabels[i] = inventorySpots[i].GetComponentInChildren<TMP_Text>(true);
            slotPositionsX[i] = inventorySpots[i].transform.localPosition.x;
        }
        previousBindings = new string[inventorySpots.Length];
    }
}

public class BatteryVisualLogic : MonoBehaviour
{
    public ItemBattery itemBattery;
    public bool doOutro;
    public float targetScale = 1f;
    public int batteryBars = 6;
    public int currentBars;
    public List<GameObject> bars = new List<GameObject>();
    public float overrideChargeTimer;

    public void ResetOutro()
    {
        doOutro = false;
        targetScale = 1f;
    }

    // One bar object per battery bar.
    public void BatteryBarsSet()
    {
        foreach (GameObject bar in bars)
        {
            if (bar != null) Destroy(bar);
        }
        bars.Clear();
        for (int i = 0; i < batteryBars; i++)
        {
            GameObject bar = new GameObject("Battery Bar " + i);
            bar.transform.SetParent(transform, false);
            bars.Add(bar);
        }
    }

    public void BatteryBarsUpdate(int _currentBars, bool _forceUpdate)
    {
        currentBars = _currentBars;
        for (int i = 0; i < bars.Count; i++)
        {
            if (bars[i] != null) bars[i].SetActive(i < currentBars);
        }
    }

    public void OverrideBatteryCharge(float _time)
    {
        overrideChargeTimer = _time;
    }
}

public enum InputKey { Interact, Grab, Crouch, Sprint }

// ---------------------------------------------------------------- menus

public class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Deny }

    public static MenuManager instance;
    // The last pop-up opened.
    public string popUpHeader;
    public string popUpText;

    public void Awake()
    {
        instance = this;
    }

    // Click sounds are not modelled.
    public void MenuEffectClick(MenuClickEffectType effectType) { }

    public void PagePopUp(string headerText, Color headerColor, string bodyText, string buttonText, bool richText)
    {
        popUpHeader = headerText;
        popUpText = bodyText;
    }

    public void PageCloseAll()
    {
        popUpHeader = null;
        popUpText = null;
    }
}

public class MenuHolder : MonoBehaviour
{
    public static MenuHolder instance;

    public void Awake()
    {
        instance = this;
    }
}

public class LocalizationChangedEvent : MonoBehaviour
{
    public UnityEngine.Object localizedAsset;
}

public class MenuButton : MonoBehaviour
{
    public TextMeshProUGUI buttonText;
    public string buttonTextString;

    // About 12 units per letter.
    public void ResizeToText()
    {
        if (transform is RectTransform rect && buttonTextString != null)
            rect.sizeDelta = new Vector2(buttonTextString.Length * 12f, rect.sizeDelta.y);
    }
}

public class MenuLogoHalloweenOverlay : MonoBehaviour { }

// The main menu page: its logo and its buttons, each a child object with a Button, a MenuButton and a text.
public class MenuPageMain : MonoBehaviour
{
    public void Awake()
    {
        GameObject logo = new GameObject("Menu Logo", typeof(RectTransform));
        logo.transform.SetParent(transform, false);
        logo.AddComponent<MenuLogoHalloweenOverlay>();
        foreach (string label in new[] { "Singleplayer", "Private Game", "Public Game", "Join Friend", "Tutorial", "Settings", "Quit" })
        {
            GameObject buttonObject = new GameObject("Menu Button - " + label, typeof(RectTransform));
            buttonObject.transform.SetParent(transform, false);
            buttonObject.AddComponent<Button>();
            MenuButton menuButton = buttonObject.AddComponent<MenuButton>();
            GameObject textObject = new GameObject("Text", typeof(RectTransform));
            textObject.transform.SetParent(buttonObject.transform, false);
            menuButton.buttonText = textObject.AddComponent<TextMeshProUGUI>();
            menuButton.buttonTextString = label;
            menuButton.buttonText.text = label;
        }
    }

    public void Start() { }

    // Set when the game's host handler runs: it opens the region page, then the server list.
    public bool regionPageOpened;

    public void ButtonEventHostGame() { regionPageOpened = true; }
}

public class MenuPageLobby : MonoBehaviour
{
    public static MenuPageLobby instance;
    public Transform playerListTransform;

    public void Awake()
    {
        instance = this;
        GameObject list = new GameObject("Player List", typeof(RectTransform));
        list.transform.SetParent(transform, false);
        playerListTransform = list.transform;
    }

    // Opening the page runs MenuLib's lobby builders on it.
    public void Start()
    {
        MenuLib.MenuAPI.OpenLobbyMenu(transform);
    }

    // How often the game's start went through (the game would load the run's first level here).
    public int starts;

    public void ButtonStart() { starts++; }
}

public class MenuPageEsc : MonoBehaviour { }

// The trucks on the main menu's backdrop.
public class TruckMenuAnimated : MonoBehaviour { }

// ---------------------------------------------------------------- HUD

public class SemiUI : MonoBehaviour
{
    public void Show()
    {
        if (!gameObject.activeSelf) gameObject.SetActive(true);
    }
}

public class CurrencyUI : SemiUI { }
public class ShopCostUI : SemiUI { }
public class CosmeticWorldObjectUI : SemiUI { }

public class LoadingUI : MonoBehaviour
{
    public TextMeshProUGUI levelNumberText;

    public void LevelAnimationStart()
    {
        if (levelNumberText != null && !levelNumberText.gameObject.activeSelf) levelNumberText.gameObject.SetActive(true);
    }
}

public class LevelUI : MonoBehaviour { public static LevelUI instance; public void Awake() { instance = this; } }
public class HealthUI : MonoBehaviour { public static HealthUI instance; public void Awake() { instance = this; } }
public class GoalUI : MonoBehaviour { public static GoalUI instance; public void Awake() { instance = this; } }
public class EnergyUI : MonoBehaviour { public static EnergyUI instance; public void Awake() { instance = this; } }
public class BigMessageUI : MonoBehaviour { public static BigMessageUI instance; public string message; public void Awake() { instance = this; } }
public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public string messageCurrent;

    public void Awake()
    {
        instance = this;
    }

    public void ItemInfoText(ItemAttributes _itemAttributes, string message)
    {
        messageCurrent = message;
    }
}
