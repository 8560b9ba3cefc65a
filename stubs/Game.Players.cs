// Stand-in for the game's own classes (players, their bodies, grabbing, cameras and SemiFunc's helpers): only what src/ uses, plain.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Photon.Pun;
using TMPro;

// ---------- the player's avatar ----------

public class PlayerAvatar : MonoBehaviour
{
    // The local player's avatar.
    public static PlayerAvatar instance;

    public string playerName;
    public string steamID;
    public bool isLocal;
    public PhotonView photonView;
    public Rigidbody rb;
    public Collider playerCollider;

    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerDeathHead playerDeathHead;
    public PlayerCosmetics playerCosmetics;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerAvatarCollision playerAvatarCollision;
    public PlayerVisionTarget PlayerVisionTarget;
    public RoomVolumeCheck RoomVolumeCheck;
    public PlayerLocalCamera localCamera;
    public FlashlightLightAim flashlightLightAim;
    public PlayerHealthGrab healthGrab;
    public PlayerPhysPusher playerPhysPusher;
    // The avatar's own sounds (the plug-in collects every Sound field of the avatar).
    public Sound footstepSound;

    public bool deadSet;
    public bool isDisabled;
    public bool spawned;
    public bool levelAnimationCompleted;
    public bool outroDone;

    // The network state: what the owner sends and everyone else shows.
    public Vector3 clientPosition;
    public Quaternion clientRotation = Quaternion.identity;
    public Vector3 clientCameraPosition;
    public Quaternion clientCameraRotation = Quaternion.identity;
    public Vector3 rbVelocity;
    public Vector3 rbVelocityRaw;
    public float InputAnalogAmount;

    public bool isGrounded;
    public bool isCrouching;
    public bool isSprinting;
    public bool isCrawling;
    public bool isSliding;
    public bool isMoving;
    public bool isTumbling;

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        rb = GetComponent<Rigidbody>();
        playerCollider = GetComponentInChildren<Collider>();
        playerAvatarCollision = GetComponent<PlayerAvatarCollision>();
        if (playerHealth == null) playerHealth = GetComponent<PlayerHealth>();
        // Singleplayer: the one avatar is ours. Multiplayer: the one whose view is ours.
        isLocal = !SemiFunc.IsMultiplayer() || (photonView != null && photonView.IsMine);
        if (isLocal) instance = this;
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Add(this);
    }

    // A remote avatar's body goes to each new network position it is given.
    private Vector3 _shownPosition;

    void Update()
    {
        if (isLocal || clientPosition == _shownPosition) return;
        _shownPosition = clientPosition;
        transform.position = clientPosition;
        transform.rotation = clientRotation;
    }

    public void Spawn(Vector3 position, Quaternion rotation, bool _debug = false)
    {
        transform.position = position;
        transform.rotation = rotation;
        clientPosition = position;
        clientRotation = rotation;
        if (rb != null) rb.position = position;
        isDisabled = false;
        spawned = true;
    }

    public void SetState(bool crouching, bool sprinting, bool crawling, bool sliding, bool moving)
    {
        isCrouching = crouching;
        isSprinting = sprinting;
        isCrawling = crawling;
        isSliding = sliding;
        isMoving = moving;
    }

    // Sound-making moments: nothing to do here beyond being called.
    public void Footstep() { }
    [PunRPC] public void JumpRPC() { }
    [PunRPC] public void LandRPC() { }

    [PunRPC]
    public void ForceImpulseRPC(Vector3 _force)
    {
        if (isLocal && PlayerController.instance != null)
            PlayerController.instance.ForceImpulse(_force);
    }

    // Dies: disabled, health gone, and the death head dropped where the body was.
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        if (playerHealth != null) playerHealth.health = 0;
        if (playerDeathHead != null)
        {
            playerDeathHead.transform.position = transform.position;
            playerDeathHead.triggered = true;
        }
    }

    [PunRPC]
    public void ReviveRPC()
    {
        deadSet = false;
        isDisabled = false;
        if (playerHealth != null && playerHealth.health <= 0) playerHealth.health = 1;
        if (playerDeathHead != null) playerDeathHead.triggered = false;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public int health = 100;
    public int maxHealth = 100;
    public bool healthSet;
    public float invincibleTimer;
    public bool godMode;

    void Awake()
    {
        if (playerAvatar == null) playerAvatar = GetComponent<PlayerAvatar>();
        if (photonView == null) photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime;
    }

    // Only the owner applies damage to itself; at 0 health it dies.
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false)
    {
        if (SemiFunc.IsMultiplayer() && (photonView == null || !photonView.IsMine)) return;
        if (godMode || invincibleTimer > 0f || damage <= 0) return;
        if (playerAvatar != null && playerAvatar.deadSet) return;
        health = Mathf.Max(0, health - damage);
        if (health <= 0) Death();
    }

    [PunRPC]
    public void HurtOtherRPC(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtByHeal, PhotonMessageInfo _info = default)
    {
        if (!SemiFunc.MasterAndOwnerOnlyRPC(_info, photonView)) return;
        // A hit reported with a position must be near the body.
        if (hurtPosition != Vector3.zero && playerAvatar != null && Vector3.Distance(playerAvatar.transform.position, hurtPosition) >= 2f) return;
        Hurt(damage, savingGrace, enemyIndex, hurtByHeal);
    }

    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || (playerAvatar != null && playerAvatar.isDisabled)) return;
        health = Mathf.Min(maxHealth, health + healAmount);
    }

    [PunRPC]
    public void HealOtherRPC(int healAmount, bool effect, PhotonMessageInfo _info = default)
    {
        if (SemiFunc.MasterAndOwnerOnlyRPC(_info, photonView)) Heal(healAmount, effect);
    }

    [PunRPC]
    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool hurtByHeal)
    {
        maxHealth = healthMax;
        health = healthNew;
    }

    public void Death()
    {
        health = 0;
        if (playerAvatar != null) playerAvatar.PlayerDeath(-1);
    }

    // A flash of colour on the body: the colour last flashed.
    public Color materialSpecialColor;
    public void SetMaterialSpecial(Color color) { materialSpecialColor = color; }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public PlayerCollisionController CollisionController;

    public float MoveSpeed = 2f;
    public float SprintSpeed = 4f;
    public float playerOriginalMoveSpeed = 2f;
    public float playerOriginalSprintSpeed = 4f;
    public float SprintSpeedUpgrades;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public float EnergySprintDrain = 8f;
    public float sprintRechargeAmount = 2f;
    public float antiGravityTimer;
    // The movement keys' direction in the world (zero when none is held).
    public Vector3 InputDirection;

    void Awake()
    {
        instance = this;
        rb = GetComponent<Rigidbody>();
    }

    // Moves the body along the input at the walk speed, or the sprint speed while sprint is held.
    void FixedUpdate()
    {
        if (antiGravityTimer > 0f) antiGravityTimer -= Time.fixedDeltaTime;
        float speed = SemiFunc.InputHold(InputKey.Sprint) ? SprintSpeed : MoveSpeed;
        // Moves the transform directly, with no physics, gravity or energy use: sprinting never
        // drains EnergyCurrent, and antiGravityTimer only counts down.
        transform.position += InputDirection * speed * Time.fixedDeltaTime;
    }

    public void AntiGravity(float _timer)
    {
        antiGravityTimer = Mathf.Max(antiGravityTimer, _timer);
    }

    public void ForceImpulse(Vector3 force)
    {
        if (rb != null) rb.linearVelocity += force;
    }
}

public class PlayerCollisionController : MonoBehaviour
{
    public bool Grounded;
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public PlayerTumbleCocoon cocoonOwner;
    public float notMovingTimer;
    public bool tumbleOverride;
    public float impactHurtTimer;
    public int impactHurtDamage;

    public bool CocoonHeld() => cocoonOwner != null;

    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        TumbleSet(_isTumbling, _playerInput);
    }

    public void TumbleSet(bool _isTumbling, bool _playerInput, bool _reset = false)
    {
        // Applies the change locally at once rather than sending it over the network, and _reset
        // is ignored.
        TumbleSetRPC(_isTumbling, _playerInput);
    }

    [PunRPC]
    public void TumbleSetRPC(bool _isTumbling, bool _playerInput)
    {
        if (playerAvatar != null) playerAvatar.isTumbling = _isTumbling;
        if (!_isTumbling) notMovingTimer = 0f;
    }

    // The hit of a tumbling body: hurts once per impact.
    public void BreakImpact()
    {
        if (impactHurtTimer <= 0f || CocoonHeld() || playerAvatar == null || playerAvatar.playerHealth == null) return;
        playerAvatar.playerHealth.Hurt(impactHurtDamage, true);
        impactHurtTimer = 0f;
    }
}

// What holds a player in a cocoon.
public class PlayerTumbleCocoon : MonoBehaviour
{
    public Enemy enemy;
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public MapCustom mapCustom;
    public RoomVolumeCheck roomVolumeCheck;
    public bool setup;
    public bool triggered;
    public bool localSeen;

    public void Update() { }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
    public float TargetPosition;
    public Quaternion TargetRotation = Quaternion.identity;
    public float StandPosition;
    public float CrouchPosition;
    public float CrawlPosition;
}

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class FlashlightLightAim : MonoBehaviour
{
    public Vector3 clientAimPoint;
}

public class PlayerHealthGrab : MonoBehaviour
{
    public StaticGrabObject staticGrabObject;
    public Collider physCollider;
}

public class StaticGrabObject : MonoBehaviour { }

public class PlayerPhysPusher : MonoBehaviour { }

public class PlayerAvatarCollision : MonoBehaviour
{
    public Collider Collider;
    public Vector3 Scale = Vector3.one;
}

// The local player's collision body, sized by the avatar's collision scale each frame.
public class PlayerCollision : MonoBehaviour
{
    void Update()
    {
        var collision = PlayerAvatar.instance != null ? PlayerAvatar.instance.playerAvatarCollision : null;
        transform.localScale = collision != null ? collision.Scale : Vector3.one;
    }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    // The players this voice is sent to.
    public List<PlayerAvatar> voiceTargets = new List<PlayerAvatar>();

    void Update()
    {
        VoiceTargetPlayersTick();
    }

    public void VoiceTargetPlayersTick()
    {
        voiceTargets.Clear();
        if (GameDirector.instance == null) return;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            if (player != null && player != playerAvatar && !player.isDisabled)
                voiceTargets.Add(player);
    }
}

// ---------- looks ----------

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isMenuAvatar;
    public PlayerEyes playerEyes;
    public PlayerAvatarMenu playerAvatarMenu;
}

public class PlayerEyes : MonoBehaviour
{
    public Transform eyeLeft;
    public Transform eyeRight;
    public Transform pupilLeft;
    public Transform pupilRight;
}

public class PlayerAvatarMenu : MonoBehaviour
{
    public bool worldAvatar;
    public bool iconMakerAvatar;
    public bool expressionAvatar;
    public MonoBehaviour parentPage;
}

public class CosmeticAsset : MonoBehaviour { }

// A worn cosmetic.
public class Cosmetic : MonoBehaviour
{
    public CosmeticAsset cosmeticAsset;
}

public class PlayerMaterial : MonoBehaviour
{
    public Material material;
    public bool tintable;
    public Cosmetic cosmetic;
    public int tintType;
    public bool tintFresnel;
}

public class PlayerCosmetics : MonoBehaviour
{
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerDeathHead deathHead;
    public List<PlayerMaterial> playerMaterials = new List<PlayerMaterial>();
    public int[] colorsEquipped = new int[0];
    // The saved choice, by index into MetaManager's cosmetic assets.
    public List<int> cosmeticEquippedRaw = new List<int>();
    public List<Cosmetic> cosmeticEquipped = new List<Cosmetic>();
    // True until the first setup is done.
    public bool firstSetup = true;

    // Wears the cosmetics at these indices of MetaManager's assets, in place of the ones worn.
    public void SetupCosmeticsLogic(int[] _cosmeticEquipped, bool _forced)
    {
        foreach (var worn in cosmeticEquipped)
            if (worn != null) Destroy(worn.gameObject);
        cosmeticEquipped.Clear();
        var assets = MetaManager.instance != null ? MetaManager.instance.cosmeticAssets : null;
        if (assets != null && _cosmeticEquipped != null)
        {
            foreach (int index in _cosmeticEquipped)
            {
                if (index < 0 || index >= assets.Count || assets[index] == null) continue;
                var cosmetic = new GameObject(assets[index].name).AddComponent<Cosmetic>();
                cosmetic.transform.SetParent(transform, false);
                cosmetic.cosmeticAsset = assets[index];
                cosmeticEquipped.Add(cosmetic);
            }
        }
        firstSetup = false;
    }

    // Colouring: only looks.
    public void SetupColorsLogic() { }
    public void SetupColorsAllLogic() { }
}

public class FlashlightController : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
    public bool hideFlashlight;

    void Update() { }
}

public class WorldSpaceUITTS : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public TextMeshProUGUI text;

    // Shows the subtitle.
    void Update()
    {
        if (text == null) return;
        var colour = text.color;
        colour.a = 1f;
        text.color = colour;
    }
}

public class WorldSpaceUIPlayerName : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public TextMeshProUGUI text;

    // Shows the name.
    void Update()
    {
        if (text == null) return;
        var colour = text.color;
        colour.a = 1f;
        text.color = colour;
    }
}

// ---------- grabbing ----------

public class PhysGrabber : MonoBehaviour
{
    // The local player's grabber.
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public bool isLocal;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public PhysGrabObject currentlyLookingAtPhysGrabObject;

    void Start()
    {
        if (playerAvatar == null) playerAvatar = GetComponentInParent<PlayerAvatar>();
        if (photonView == null) photonView = GetComponent<PhotonView>();
        if (playerAvatar != null && playerAvatar.isLocal) isLocal = true;
        if (isLocal) instance = this;
    }

    // Looks for what is in front of the camera; with no geometry there is nothing new to see.
    public void RayCheck() { }

    // Finds valuables being looked at: nothing to discover without geometry.
    public void DiscoverLogic() { }

    public void StartGrabbingPhysObject(PhysGrabObject _physGrabObject)
    {
        if (_physGrabObject == null) return;
        if (grabbedPhysGrabObject != null && grabbedPhysGrabObject != _physGrabObject) ReleaseObject();
        grabbed = true;
        grabbedPhysGrabObject = _physGrabObject;
        if (!_physGrabObject.playerGrabbing.Contains(this)) _physGrabObject.playerGrabbing.Add(this);
        _physGrabObject.grabbed = true;
    }

    public void ReleaseObject()
    {
        var held = grabbedPhysGrabObject;
        grabbed = false;
        grabbedPhysGrabObject = null;
        if (held == null) return;
        held.playerGrabbing.Remove(this);
        held.grabbed = held.playerGrabbing.Count > 0;
    }

    // Makes this grabber hold the object, whatever it was holding.
    public void OverrideGrab(PhysGrabObject physGrabObject, float time, bool grabRelease)
    {
        // time and grabRelease are ignored, so the forced hold never ends on its own; it lasts
        // until ReleaseObject or another grab replaces it.
        if (grabbedPhysGrabObject != physGrabObject) StartGrabbingPhysObject(physGrabObject);
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public float grabDisableTimer;
    // Time left on each override.
    public float overrideKinematicTimer;
    public float overrideIndestructibleTimer;
    public float overrideGrabStrength = 1f;
    public float overrideGrabStrengthTimer;
    public float overrideTorqueStrength = 1f;
    public float overrideTorqueStrengthTimer;

    void Update()
    {
        float dt = Time.deltaTime;
        if (grabDisableTimer > 0f) grabDisableTimer -= dt;
        // The kinematic and indestructible overrides only count down here; nothing reads them to
        // change the body's physics or whether it can break.
        if (overrideKinematicTimer > 0f) overrideKinematicTimer -= dt;
        if (overrideIndestructibleTimer > 0f) overrideIndestructibleTimer -= dt;
        if (overrideGrabStrengthTimer > 0f && (overrideGrabStrengthTimer -= dt) <= 0f) overrideGrabStrength = 1f;
        if (overrideTorqueStrengthTimer > 0f && (overrideTorqueStrengthTimer -= dt) <= 0f) overrideTorqueStrength = 1f;
    }

    public void OverrideKinematic(float _time) => overrideKinematicTimer = _time;
    public void OverrideIndestructible(float _time) => overrideIndestructibleTimer = _time;
    public void ResetIndestructible() => overrideIndestructibleTimer = 0f;

    public void OverrideGrabStrength(float value, float time)
    {
        overrideGrabStrength = value;
        overrideGrabStrengthTimer = time;
    }

    public void OverrideTorqueStrength(float value, float time)
    {
        overrideTorqueStrength = value;
        overrideTorqueStrengthTimer = time;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;

    // A noisy impact: enemies come to look.
    public void EnemyInvestigate(float radius, Vector3 position)
    {
        SemiFunc.EnemyInvestigate(position, radius);
    }
}

public class PhysGrabCart : MonoBehaviour
{
    public enum State { }

    public Transform cartMesh;
    public State currentState;

    [PunRPC]
    public void StateSwitchRPC(State _state)
    {
        currentState = _state;
    }
}

// ---------- cameras and aim ----------

public class CameraUtils : MonoBehaviour
{
    public static CameraUtils Instance;
    public Camera MainCamera;

    void Awake()
    {
        Instance = this;
    }
}

public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    public Vector3 playerOffset;

    void Awake()
    {
        instance = this;
    }
}

public class CameraCrouchPosition : MonoBehaviour
{
    public static CameraCrouchPosition instance;
    public float Position;

    void Awake()
    {
        instance = this;
    }
}

public class CameraCrawlPosition : MonoBehaviour
{
    public static CameraCrawlPosition instance;
    public float Position;

    void Awake()
    {
        instance = this;
    }
}

public class Aim : MonoBehaviour
{
    public enum State { Normal }

    public static Aim instance;
    public State currentState;

    void Awake()
    {
        instance = this;
    }

    public void SetState(State _state)
    {
        currentState = _state;
    }
}

// ---------- SemiFunc ----------

public static class SemiFunc
{
    public enum itemType { cart }

    // The input state: keys held, pressed this frame, released this frame.
    public static readonly HashSet<InputKey> inputHeld = new HashSet<InputKey>();
    public static readonly HashSet<InputKey> inputDown = new HashSet<InputKey>();
    public static readonly HashSet<InputKey> inputUp = new HashSet<InputKey>();

    // The viewpoints the network throttle last worked from: each enabled player's camera.
    public static readonly List<Vector3> networkViewpoints = new List<Vector3>();

    public static bool InputHold(InputKey key) => inputHeld.Contains(key);
    public static bool InputDown(InputKey key) => inputDown.Contains(key);
    public static bool InputUp(InputKey key) => inputUp.Contains(key);

    // "[interact]" becomes prefix + "INTERACT" + suffix.
    public static string InputDisplayReplaceTags(string _text, string _tagPrefix, string _tagSuffix) =>
        Regex.Replace(_text, @"\[(\w+)\]", m => _tagPrefix + m.Groups[1].Value.ToUpperInvariant() + _tagSuffix);

    // ---- network and run state ----

    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    // An RPC is accepted when it comes from the master client or from the view's owner.
    public static bool MasterAndOwnerOnlyRPC(PhotonMessageInfo _info, PhotonView _photonView)
    {
        if (!IsMultiplayer()) return true;
        var sender = _info.Sender;
        if (sender == null) return false;
        bool fromMaster = sender == PhotonNetwork.LocalPlayer && PhotonNetwork.IsMasterClient;
        bool fromOwner = _photonView != null && sender == _photonView.Owner;
        return fromMaster || fromOwner;
    }

    public static bool RunIsLevel()
    {
        var run = RunManager.instance;
        return run != null && run.levelCurrent != null && run.levels.Contains(run.levelCurrent);
    }

    public static bool RunIsArena()
    {
        var run = RunManager.instance;
        return run != null && run.levelCurrent != null && run.levelArena.Contains(run.levelCurrent);
    }

    public static bool RunIsShop()
    {
        var run = RunManager.instance;
        return run != null && run.levelCurrent != null && run.levelCurrent == run.levelShop;
    }

    public static bool IsMainMenu()
    {
        var run = RunManager.instance;
        return run != null && run.levelCurrent != null && run.levelCurrent == run.levelMainMenu;
    }

    public static bool GameEventIsHalloween() =>
        GameManager.instance != null && GameManager.instance.currentGameEvent == GameManager.GameEvents.Halloween;

    public static void MainMenuSetMultiplayer()
    {
        if (GameManager.instance != null) GameManager.instance.gameMode = 1;
    }

    // Hosts a game: this client opens a room and is its master.
    public static void MenuActionHostGame(string _saveFileName, List<string> _saveFileBackups)
    {
        // Only sets the room and master flags: no connection is made and no room is created, and
        // the save file name and backups are ignored.
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = true;
    }

    // Shows a big message on the HUD: the big message UI holds the text.
    public static void UIBigMessage(string message, string emoji, float size, Color colorMain, Color colorFlash)
    {
        // Only the text is kept; emoji, size and both colours are ignored, so nothing is drawn or
        // flashed.
        if (BigMessageUI.instance != null) BigMessageUI.instance.message = message;
    }

    // ---- players ----

    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance.PlayerList;

    public static string PlayerGetSteamID(PlayerAvatar player) => player != null ? player.steamID : null;

    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Photon.Realtime.Player photonPlayer)
    {
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            if (player != null && player.photonView != null && player.photonView.Owner == photonPlayer)
                return player;
        return null;
    }

    private static Vector3 VisionPosition(PlayerAvatar player) =>
        player.PlayerVisionTarget != null && player.PlayerVisionTarget.VisionTransform != null
            ? player.PlayerVisionTarget.VisionTransform.position
            : player.transform.position;

    // Enabled players whose eyes are within range; with doRaycastCheck, only those with nothing on layerMask in between.
    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck = false, LayerMask layerMask = default)
    {
        var found = new List<PlayerAvatar>();
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            if (player != null && !player.isDisabled && Vector3.Distance(position, VisionPosition(player)) < range
                && !(doRaycastCheck && Physics.Linecast(position, VisionPosition(player), layerMask, QueryTriggerInteraction.Ignore)))
                found.Add(player);
        return found;
    }

    // As above, only those in sight: nothing that blocks vision in between.
    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRangeAndVision(float range, Vector3 position, PhysGrabObject thisPhysGrabObject = null)
    {
        return PlayerGetAllPlayerAvatarWithinRange(range, position, true, LayerMaskGetVisionObstruct());
    }

    public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck = false, LayerMask layerMask = default)
    {
        PlayerAvatar nearest = null;
        float best = range;
        foreach (var player in PlayerGetAllPlayerAvatarWithinRange(range, position, doRaycastCheck, layerMask))
        {
            float distance = Vector3.Distance(position, VisionPosition(player));
            if (distance < best)
            {
                best = distance;
                nearest = player;
            }
        }
        return nearest;
    }

    // The distance to the nearest enabled player; 9 when there is none.
    public static float PlayerNearestDistance(Vector3 position)
    {
        float nearest = 999f;
        float result = 9f;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player == null || player.isDisabled) continue;
            float distance = Vector3.Distance(position, VisionPosition(player));
            if (distance < nearest)
            {
                nearest = distance;
                result = distance;
            }
        }
        return result;
    }

    // Remote players' cameras follow the camera pose their owners send.
    public static void PlayerCameraRemoteRefresh()
    {
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player == null || player.isLocal || player.localCamera == null) continue;
            player.localCamera.transform.position = player.clientCameraPosition;
            player.localCamera.transform.rotation = player.clientCameraRotation;
        }
    }

    public static void NetworkThrottleViewpointsTick()
    {
        networkViewpoints.Clear();
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            if (player != null && !player.isDisabled)
                networkViewpoints.Add(player.clientCameraPosition);
    }

    // ---- layers and directions ----

    public static LayerMask LayerMaskGetPhysGrabObject() => LayerMask.GetMask("PhysGrabObject");

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "Player", "PhysGrabObject");

    // The direction turned toward forward until it is at most maxAngle degrees from it; length kept.
    public static Vector3 ClampDirection(Vector3 direction, Vector3 forward, float maxAngle)
    {
        Vector3 d = direction.normalized;
        Vector3 f = forward.normalized;
        float cos = Mathf.Clamp(Vector3.Dot(d, f), -1f, 1f);
        float angle = (float)Math.Acos(cos) * Mathf.Rad2Deg;
        if (angle <= maxAngle || d == Vector3.zero || f == Vector3.zero) return direction;
        Vector3 side = (d - f * cos).normalized;
        float limit = maxAngle * Mathf.Deg2Rad;
        return (f * (float)Math.Cos(limit) + side * (float)Math.Sin(limit)) * direction.magnitude;
    }

    // ---- enemies ----

    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly = false)
    {
        if (EnemyDirector.instance != null) EnemyDirector.instance.SetInvestigate(position, range, pathfindOnly);
    }

    // The enemy's place in the director's list of spawned enemies, -1 if absent.
    public static int EnemyGetIndex(Enemy enemy)
    {
        if (enemy == null || EnemyDirector.instance == null) return -1;
        int index = 0;
        foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
        {
            if (parent != null && parent.Enemy == enemy) return index;
            index++;
        }
        return -1;
    }

    // In the ending, once every extraction point is done, enemies head for the truck.
    public static bool EnemyDirectorEndingHeadToTruck() =>
        RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted;

    // Places the enemy at a random level point; false when there is none.
    public static bool EnemySpawn(Enemy enemy)
    {
        var points = UnityEngine.Object.FindObjectsOfType<LevelPoint>();
        if (enemy == null || points.Length == 0) return false;
        Vector3 position = points[UnityEngine.Random.Range(0, points.Length)].transform.position;
        enemy.TeleportPosition = position;
        enemy.EnemyTeleported(position);
        if (enemy.EnemyParent != null) enemy.EnemyParent.firstSpawnPointUsed = true;
        return true;
    }
}

// Marks an investigated point (only looks; the enemies are sent by EnemyDirector.SetInvestigate).
public static class SemiEyes
{
    public static void Investigate(Vector3 position, float radius, bool pathfindOnly) { }
}
