// Stand-in for the game's own classes (level generation, extraction, valuables, map, trucks, directors, audio and managers): only what src/ uses, plain.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.PostProcessing;
using Photon.Pun;

// ---------- level generation ----------

public class Level : MonoBehaviour
{
    public List<PrefabRef> StartRooms = new List<PrefabRef>();
    public PrefabRef BlockObject;
    // The level's ambient light, which the environment director sets each frame.
    public Color AmbientColor = new Color(0.212f, 0.227f, 0.259f, 1f);
    // The level's room modules (their rooms, level points and lights): one goes on each active tile.
    public List<PrefabRef> Modules = new List<PrefabRef>();
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    // A module is ModuleWidth tiles wide, a tile TileSize metres.
    public static float ModuleWidth = 5f;
    public static float TileSize = 3f;

    // In the order generation goes through them.
    public enum LevelState { Start, Tiles, StartRoom, Modules, ConnectObjects, BlockObjects, Finish }

    public class Tile
    {
        public int x;
        public int y;
        public bool active;
        public bool first;
        public Module.Type type;
        public Module module;
    }

    public class MegaTile
    {
        public List<Tile> tiles = new List<Tile>();
    }

    public Level Level;
    public GameObject LevelParent;
    public LevelState State;
    public bool Generated;
    public float DebugLevelSize = 1f;
    public bool DebugNoEnemy;
    public int ExtractionAmount;
    public int SpecialAmount;
    public int DeadEndAmount;
    public int LevelWidth = 3;
    public int LevelHeight = 3;
    public Tile[,] LevelGrid;
    public List<MegaTile> MegaTiles = new List<MegaTile>();
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public LevelPoint LevelPathTruck;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        StartCoroutine(Generate());
    }

    // The steps in order, each coroutine run to its end before the next.
    public IEnumerator Generate()
    {
        if (LevelParent == null) LevelParent = gameObject;
        State = LevelState.Tiles;
        yield return TileGeneration();
        State = LevelState.StartRoom;
        yield return StartRoomGeneration();
        State = LevelState.Modules;
        yield return ModuleGeneration();
        State = LevelState.ConnectObjects;
        yield return GenerateConnectObjects();
        State = LevelState.BlockObjects;
        yield return GenerateBlockObjects();
        // The level's path points are the level points now in the scene.
        foreach (LevelPoint point in FindObjectsByType<LevelPoint>(FindObjectsSortMode.None))
            if (!LevelPathPoints.Contains(point)) LevelPathPoints.Add(point);
        // The level is built; players and enemies then spawn into it.
        State = LevelState.Finish;
        PlayerSpawn();
        yield return null;
        if (!DebugNoEnemy)
        {
            EnemySpawn();
            yield return null;
        }
        Generated = true;
    }

    // Rooms fill the inner columns of a LevelWidth x LevelHeight grid; the first truck stands in
    // front of the middle of row 0. Extraction rooms, special rooms and dead ends then go on the
    // empty tiles beside the rooms, in that order.
    public IEnumerator TileGeneration()
    {
        LevelGrid = new Tile[LevelWidth, LevelHeight];
        for (int x = 0; x < LevelWidth; x++)
            for (int y = 0; y < LevelHeight; y++)
                LevelGrid[x, y] = new Tile { x = x, y = y, active = x > 0 && x < LevelWidth - 1 };
        if (LevelWidth > 0 && LevelHeight > 0) LevelGrid[LevelWidth / 2, 0].first = true;
        yield return null;

        // Candidates: empty tiles with a room beside them.
        List<Tile> possibleTiles = new List<Tile>();
        foreach (Tile tile in LevelGrid)
            if (!tile.active && (TileActive(tile.x - 1, tile.y) || TileActive(tile.x + 1, tile.y) || TileActive(tile.x, tile.y - 1) || TileActive(tile.x, tile.y + 1)))
                possibleTiles.Add(tile);

        int next = 0;
        for (int i = 0; i < ExtractionAmount && next < possibleTiles.Count; i++, next++)
        {
            possibleTiles[next].active = true;
            possibleTiles[next].type = Module.Type.Extraction;
        }
        for (int i = 0; i < SpecialAmount && next < possibleTiles.Count; i++, next++)
        {
            possibleTiles[next].active = true;
            possibleTiles[next].type = Module.Type.Special;
        }
        for (int i = 0; i < DeadEndAmount && next < possibleTiles.Count; i++, next++)
        {
            possibleTiles[next].active = true;
            possibleTiles[next].type = Module.Type.DeadEnd;
        }
        yield return null;
    }

    bool TileActive(int x, int y) => LevelGrid != null && x >= 0 && y >= 0 && x < LevelGrid.GetLength(0) && y < LevelGrid.GetLength(1) && LevelGrid[x, y].active;

    // The level's first start room at the world origin.
    public IEnumerator StartRoomGeneration()
    {
        if (Level == null || Level.StartRooms.Count == 0 || Level.StartRooms[0] == null) yield break;
        // In multiplayer the master makes it as a room object; the other clients get that one.
        if (GameManager.Multiplayer() && !PhotonNetwork.IsMasterClient) yield break;
        PrefabRef prefab = Level.StartRooms[0];
        yield return PrefabsPrepare(new PrefabRef[] { prefab }, null, null);
        GameObject room = GameManager.instance != null && GameManager.instance.gameMode != 0
            ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, Vector3.zero, Quaternion.identity)
            : Instantiate(prefab.Prefab, Vector3.zero, Quaternion.identity);
        if (room != null) room.transform.parent = LevelParent.transform;
    }

    // A module on every active tile, from the level's module prefabs (a plain one when it has none);
    // tiles of a mega tile are marked Mega.
    public IEnumerator ModuleGeneration()
    {
        foreach (MegaTile megaTile in MegaTiles)
            foreach (Tile tile in megaTile.tiles)
                tile.type = Module.Type.Mega;
        foreach (Tile tile in LevelGrid)
        {
            if (!tile.active) continue;
            Vector3 position = GridGetTilePosition(tile.x, tile.y);
            PrefabRef prefab = Level != null && Level.Modules.Count > 0 ? Level.Modules[UnityEngine.Random.Range(0, Level.Modules.Count)] : null;
            // In multiplayer the master makes them as room objects; the other clients get those.
            GameObject go = prefab == null ? new GameObject("Module " + tile.x + "," + tile.y)
                : !GameManager.Multiplayer() ? Instantiate(prefab.Prefab, position, Quaternion.identity)
                : PhotonNetwork.IsMasterClient ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, position, Quaternion.identity)
                : null;
            if (go == null) continue;
            go.transform.position = position;
            go.transform.parent = LevelParent.transform;
            Module module = go.GetComponent<Module>() ?? go.AddComponent<Module>();
            module.GridX = tile.x;
            module.GridY = tile.y;
            module.type = tile.type;
            tile.module = module;
            module.ModuleConnectionSet(TileActive(tile.x, tile.y + 1), TileActive(tile.x, tile.y - 1) || tile.first,
                TileActive(tile.x + 1, tile.y), TileActive(tile.x - 1, tile.y));
        }
        yield return null;
    }

    // A connect object between each pair of neighbouring rooms.
    public IEnumerator GenerateConnectObjects()
    {
        float size = ModuleWidth * TileSize;
        foreach (Tile tile in LevelGrid)
        {
            if (!tile.active) continue;
            Vector3 centre = GridGetTilePosition(tile.x, tile.y);
            if (TileActive(tile.x + 1, tile.y)) SpawnConnectObject(centre + new Vector3(size / 2f, 0f, 0f), new Vector3(0f, 90f, 0f));
            if (TileActive(tile.x, tile.y + 1)) SpawnConnectObject(centre + new Vector3(0f, 0f, size / 2f), Vector3.zero);
        }
        yield return null;
    }

    // A wall plug on each side of a room that leads nowhere; the first truck's doorway stays open.
    public IEnumerator GenerateBlockObjects()
    {
        float size = ModuleWidth * TileSize;
        foreach (Tile tile in LevelGrid)
        {
            if (!tile.active) continue;
            Vector3 centre = GridGetTilePosition(tile.x, tile.y);
            if (!TileActive(tile.x, tile.y + 1)) SpawnBlockObject(centre + new Vector3(0f, 0f, size / 2f), Vector3.zero);
            if (!TileActive(tile.x, tile.y - 1) && !tile.first) SpawnBlockObject(centre - new Vector3(0f, 0f, size / 2f), new Vector3(0f, 180f, 0f));
            if (!TileActive(tile.x + 1, tile.y)) SpawnBlockObject(centre + new Vector3(size / 2f, 0f, 0f), new Vector3(0f, 90f, 0f));
            if (!TileActive(tile.x - 1, tile.y)) SpawnBlockObject(centre - new Vector3(size / 2f, 0f, 0f), new Vector3(0f, -90f, 0f));
        }
        yield return null;
    }

    public void SpawnConnectObject(Vector3 position, Vector3 rotation)
    {
        GameObject go = new GameObject("Connect Object");
        go.transform.position = position;
        go.transform.rotation = Quaternion.Euler(rotation);
        go.transform.parent = LevelParent != null ? LevelParent.transform : transform;
        go.AddComponent<ModuleConnectObject>();
    }

    public void SpawnBlockObject(Vector3 position, Vector3 rotation)
    {
        string name = Level != null && Level.BlockObject != null ? Level.BlockObject.PrefabName : "Block Object";
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.transform.rotation = Quaternion.Euler(rotation);
        go.transform.parent = LevelParent != null ? LevelParent.transform : transform;
        go.AddComponent<ModuleBlockObject>();
    }

    // Every player in the game director's list spawns at the truck.
    public void PlayerSpawn()
    {
        if (GameDirector.instance == null) return;
        Vector3 position = LevelPathTruck != null ? LevelPathTruck.transform.position : Vector3.zero;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            if (player != null) player.Spawn(position, Quaternion.identity, false);
    }

    // Each object of each enemy setup the enemy director has picked.
    public void EnemySpawn()
    {
        if (EnemyDirector.instance == null) return;
        // The director draws the level's enemies first.
        EnemyDirector.instance.AmountSetup();
        foreach (EnemySetup setup in EnemyDirector.instance.enemyListCurrent)
            if (setup != null)
                foreach (PrefabRef enemy in setup.spawnObjects)
                    EnemySpawnObject(setup, enemy);
    }

    // The enemy prefab at the first level point, or the origin.
    public void EnemySpawnObject(EnemySetup _setup, PrefabRef _enemy)
    {
        if (_enemy == null) return;
        Vector3 position = LevelPathPoints.Count > 0 && LevelPathPoints[0] != null ? LevelPathPoints[0].transform.position : Vector3.zero;
        GameObject spawned = GameManager.instance != null && GameManager.instance.gameMode != 0
            ? PhotonNetwork.InstantiateRoomObject(_enemy.ResourcePath, position, Quaternion.identity)
            : _enemy.Prefab != null ? Instantiate(_enemy.Prefab, position, Quaternion.identity) : null;
        if (spawned != null) spawned.transform.parent = LevelParent != null ? LevelParent.transform : transform;
    }

    // Nothing to load in advance here: the prefabs are at hand.
    public IEnumerator PrefabsPrepare(PrefabRef[] _prefabs, Action _onProgress = null, Action _onDone = null)
    {
        _onDone?.Invoke();
        yield break;
    }

    // The centre of a tile: columns along x around the first truck's column, rows along z from the truck.
    public Vector3 GridGetTilePosition(int x, int y)
    {
        float size = ModuleWidth * TileSize;
        return new Vector3(x * size - LevelWidth / 2 * size, 0f, y * size + size / 2f);
    }

    public bool TryGetModuleAtPosition(Vector3 position, out Module module)
    {
        module = null;
        if (LevelGrid == null) return false;
        float size = ModuleWidth * TileSize;
        int x = Mathf.RoundToInt((position.x + LevelWidth / 2 * size) / size);
        int y = Mathf.RoundToInt((position.z - size / 2f) / size);
        if (x < 0 || y < 0 || x >= LevelGrid.GetLength(0) || y >= LevelGrid.GetLength(1) || LevelGrid[x, y] == null) return false;
        module = LevelGrid[x, y].module;
        return module != null;
    }
}

public class Module : MonoBehaviour
{
    public enum Type { Basic, Passage, DeadEnd, Extraction, Special, Mega }

    public Type type;
    public bool StartRoom;
    public int GridX;
    public int GridY;
    public bool ConnectingTop;
    public bool ConnectingBottom;
    public bool ConnectingRight;
    public bool ConnectingLeft;

    public void ModuleConnectionSet(bool _top, bool _bottom, bool _right, bool _left)
    {
        ConnectingTop = _top;
        ConnectingBottom = _bottom;
        ConnectingRight = _right;
        ConnectingLeft = _left;
    }
}

public class StartRoom : MonoBehaviour { }
public class ModuleBlockObject : MonoBehaviour { }
public class ModuleConnectObject : MonoBehaviour { }

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public bool inStartRoom;
    public RoomVolume Room;
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
    public bool Explored;
    public Module Module;
    public MapModule MapModule;

    public void SetExplored()
    {
        Explored = true;
    }
}

// Which room volumes hold this object: those with a collider whose bounds contain its position.
public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
    public bool inTruck;
    public bool inExtractionPoint;

    void Update()
    {
        CheckSet();
    }

    public void CheckSet()
    {
        CurrentRooms.Clear();
        inTruck = false;
        inExtractionPoint = false;
        Vector3 position = transform.position;
        foreach (RoomVolume volume in FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
        {
            foreach (Collider collider in volume.GetComponentsInChildren<Collider>(true))
            {
                if (!collider.bounds.Contains(position)) continue;
                CurrentRooms.Add(volume);
                inTruck |= volume.Truck;
                inExtractionPoint |= volume.Extraction;
                break;
            }
        }
    }
}

// ---------- extraction ----------

public class ExtractionPoint : MonoBehaviour
{
    public enum State { None, Idle, Active, Success, Complete }

    public State currentState = State.Idle;
    public bool stateStart;
    public bool inStartRoom;
    public GameObject extractionArea;
    public GameObject roomVolume;
    public Transform safetySpawn;
    public Transform platform;
    public DirtFinderMapFloor[] mapActive;
    public DirtFinderMapFloor[] mapInactive;
    public DirtFinderMapFloor[] mapUsed;

    public void Start()
    {
        inStartRoom = GetComponentInParent<StartRoom>() != null;
        if (RoundDirector.instance != null && !RoundDirector.instance.extractionPointList.Contains(gameObject))
            RoundDirector.instance.extractionPointList.Add(gameObject);
    }

    public void StateSet(State _state)
    {
        currentState = _state;
        stateStart = true;
    }

    public void OnClick()
    {
        ButtonPress();
    }

    // An idle point becomes active, and the round's current one, while no other point is active.
    public void ButtonPress()
    {
        RoundDirector round = RoundDirector.instance;
        if (currentState != State.Idle) return;
        if (round != null && round.extractionPointCurrent != null && round.extractionPointCurrent.currentState == State.Active) return;
        StateSet(State.Active);
        if (round != null) round.extractionPointCurrent = this;
    }

    // An active point succeeds once the round's haul reaches its share of the haul goal, and the
    // haul it counted is extracted; a successful point then completes and counts for the round.
    public void Update()
    {
        bool start = stateStart;
        stateStart = false;
        RoundDirector round = RoundDirector.instance;
        if (round == null) return;
        if (currentState == State.Active)
        {
            int goal = round.haulGoal / Mathf.Max(1, round.extractionPoints);
            if (round.currentHaul <= 0 || round.currentHaul < goal) return;
            StateSet(State.Success);
            foreach (GameObject valuable in round.dollarHaulList) Destroy(valuable);
            round.dollarHaulList.Clear();
        }
        else if (currentState == State.Success && !start)
        {
            StateSet(State.Complete);
            round.extractionPointsCompleted++;
        }
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    public int currentHaul;
    public int currentHaulMax;
    public int haulGoal;
    public ExtractionPoint extractionPointCurrent;
    public List<GameObject> extractionPointList = new List<GameObject>();
    public bool extractionPointsFetched;
    public int extractionPoints;
    public int extractionPointsCompleted;
    public bool allExtractionPointsCompleted;

    void Awake()
    {
        instance = this;
    }

    // The points are fetched once the level is generated; all are completed once the count is reached.
    void Update()
    {
        if (!extractionPointsFetched && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)
        {
            foreach (ExtractionPoint point in FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
                if (!extractionPointList.Contains(point.gameObject)) extractionPointList.Add(point.gameObject);
            if (extractionPoints == 0) extractionPoints = extractionPointList.Count;
            extractionPointsFetched = true;
        }
        allExtractionPointsCompleted = extractionPoints > 0 && extractionPointsCompleted >= extractionPoints;
    }
}

// ---------- valuables ----------

public class ValuableObject : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;
    public bool committedToExtraction;

    // A valuable counts in the round's haul from its start.
    void Start()
    {
        if (RoundDirector.instance != null) RoundDirector.instance.dollarHaulList.Add(gameObject);
    }

    // Once: the current value starts at the original.
    public void DollarValueSetLogic()
    {
        if (dollarValueSet) return;
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
    }
}

public class ValuableDirector : MonoBehaviour
{
    public enum ValuableDebug { Normal, None }
    public enum CosmeticWorldObjectDebug { None }

    public static ValuableDirector instance;
    public ValuableDebug valuableDebug;
    public CosmeticWorldObjectDebug cosmeticWorldObjectDebug;
    public List<PrefabRef> smallValuables = new List<PrefabRef>();
    public bool setupComplete;

    void Awake()
    {
        instance = this;
    }

    void Start()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) SetupHost();
    }

    // The host's setup: a valuable in each small volume unless the debug option says none.
    public void SetupHost()
    {
        if (valuableDebug != ValuableDebug.None && smallValuables.Count > 0)
            foreach (ValuableVolume volume in FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None))
                if (volume.VolumeType == ValuableVolume.Type.Small)
                    SpawnValuable(smallValuables[UnityEngine.Random.Range(0, smallValuables.Count)], volume);
        setupComplete = true;
    }

    // The valuable at the volume, its value set as it spawns.
    public GameObject SpawnValuable(PrefabRef _valuable, ValuableVolume _volume)
    {
        if (_valuable == null || _volume == null) return null;
        GameObject spawned = GameManager.instance != null && GameManager.instance.gameMode != 0
            ? PhotonNetwork.InstantiateRoomObject(_valuable.ResourcePath, _volume.transform.position, _volume.transform.rotation)
            : _valuable.Prefab != null ? Instantiate(_valuable.Prefab, _volume.transform.position, _volume.transform.rotation) : null;
        ValuableObject valuable = spawned != null ? spawned.GetComponent<ValuableObject>() : null;
        if (valuable != null) valuable.DollarValueSetLogic();
        return spawned;
    }
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small }

    public Type VolumeType;

    // The enabled colliders on the given layers whose bounds meet the volume's box (its position and scale).
    public Collider[] OverlapBoxCheck(LayerMask _mask)
    {
        var found = new List<Collider>();
        var volume = new Bounds(transform.position, transform.lossyScale);
        foreach (Collider collider in FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (!collider.enabled || (_mask & (1 << collider.gameObject.layer)) == 0) continue;
            var box = volume;
            box.Expand(collider.bounds.size);
            if (box.Contains(collider.bounds.center)) found.Add(collider);
        }
        return found.ToArray();
    }
}

// The "discovered" pop-up over a valuable; nothing to show here.
public class ValuableDiscover : MonoBehaviour
{
    public void New(PhysGrabObject _target)
    {
    }
}

// ---------- map ----------

public class Map : MonoBehaviour
{
    public static Map Instance;
    // Prefab of a custom marker; a plain object when none is set.
    public GameObject CustomObject;

    void Awake()
    {
        Instance = this;
    }

    public MapModule AddRoomVolume(GameObject _parent, Vector3 _position, Quaternion _rotation, Vector3 _scale, Module _module, Mesh _mesh)
    {
        GameObject go = new GameObject("Map Room Volume");
        go.transform.parent = transform;
        go.transform.position = _position;
        go.transform.rotation = _rotation;
        go.transform.localScale = _scale;
        return go.AddComponent<MapModule>();
    }

    public void AddValuable(ValuableObject _valuable)
    {
        GameObject go = new GameObject("Map Valuable");
        go.transform.parent = transform;
        go.transform.position = _valuable.transform.position;
        go.AddComponent<MapValuable>();
    }

    public void AddCustom(MapCustom mapCustom, Sprite sprite, Color color)
    {
        GameObject go = CustomObject != null ? Instantiate(CustomObject, transform) : new GameObject("Map Custom");
        go.transform.parent = transform;
        go.transform.position = mapCustom.transform.position;
        MapCustomEntity entity = go.GetComponent<MapCustomEntity>() ?? go.AddComponent<MapCustomEntity>();
        entity.mapCustom = mapCustom;
        mapCustom.mapCustomEntity = entity;
    }
}

public class MapModule : MonoBehaviour { }

public class MapCustom : MonoBehaviour
{
    public bool autoAdd = true;
    public Sprite sprite;
    public Color color;
    public float fadeAlpha;
    public MapCustomEntity mapCustomEntity;

    void Start()
    {
        if (autoAdd) Add();
    }

    public void Add()
    {
        if (Map.Instance != null) Map.Instance.AddCustom(this, sprite, color);
    }
}

public class MapCustomEntity : MonoBehaviour
{
    public MapCustom mapCustom;
    public float mapCustomHideTimer;
}

public class MapValuable : MonoBehaviour { }

// A piece on the map: shown when its children are active.
public class MapObject : MonoBehaviour
{
    public void Show()
    {
        foreach (Transform child in transform) child.gameObject.SetActive(true);
    }

    public void Hide()
    {
        foreach (Transform child in transform) child.gameObject.SetActive(false);
    }
}

public class DirtFinderMapFloor : MonoBehaviour
{
    public MapObject MapObject;
}

// ---------- trucks ----------

public class TruckDoor : MonoBehaviour
{
    public bool open;

    // The door opens once the level has been generated.
    public void Update()
    {
        if (!open && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated) open = true;
    }
}

public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;
    public Sound chargeChatLoop;

    void Awake()
    {
        instance = this;
    }
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    void Awake()
    {
        instance = this;
    }
}

public class TruckHealer : MonoBehaviour
{
    public static TruckHealer instance;

    void Awake()
    {
        instance = this;
    }
}

public class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;

    void Awake()
    {
        instance = this;
    }
}

public class CrawlTrigger : MonoBehaviour { }

// ---------- directors and managers ----------

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public List<Level> levels = new List<Level>();
    public List<Level> levelArena = new List<Level>();
    public Level levelShop;
    public Level levelMainMenu;
    public int levelsCompleted;

    void Awake()
    {
        instance = this;
    }

    // A completed level counts; the level to play next is levelCurrent.
    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        if (_completedLevel) levelsCompleted++;
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }

    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public gameState currentState;

    void Awake()
    {
        instance = this;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, string> playerNames = new Dictionary<string, string>();
    public Dictionary<string, int> playerHealth = new Dictionary<string, int>();

    void Awake()
    {
        instance = this;
    }

    public void PlayerAdd(string _steamID, string _playerName)
    {
        playerNames[_steamID] = _playerName;
        if (!playerHealth.ContainsKey(_steamID)) playerHealth[_steamID] = 0;
        if (!playerUpgradeStamina.ContainsKey(_steamID)) playerUpgradeStamina[_steamID] = 0;
    }

    public void PlayersAddAll()
    {
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            PlayerAdd(player.steamID, player.playerName);
    }

    public void SetPlayerHealth(string _steamID, int _health, bool _setInShop)
    {
        playerHealth[_steamID] = _health;
    }
}

public class PunManager : MonoBehaviour
{
    public class ItemSpawn { }

    // Fills the truck's item volumes with the purchased items; no item volumes here.
    public void TruckPopulateItemVolumes(List<ItemSpawn> _itemSpawns)
    {
    }
}

public class EnvironmentDirector : MonoBehaviour
{
    public static EnvironmentDirector Instance;

    void Awake()
    {
        Instance = this;
    }

    void Update()
    {
        AmbientLightLogic();
    }

    // The current level's ambient light, set afresh each frame.
    public void AmbientLightLogic()
    {
        Level level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
        if (level != null) RenderSettings.ambientLight = level.AmbientColor;
    }

    // No fog or camera far plane here: the overrides are kept as asked.
    public Vector2 fogDistanceOverride;
    public float farClipPlaneOverride;

    public void OverrideFogDistance(Vector2 _distance, float _time)
    {
        fogDistanceOverride = _distance;
    }

    public void FarClipPlaneOverride(float _farClip, float _time)
    {
        farClipPlaneOverride = _farClip;
    }
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    public ColorGrading colorGrading;

    void Awake()
    {
        Instance = this;
    }

    // No post-processing here.
    public void VignetteOverride(Color _color, float _intensity, float _smoothness, float _speedIn, float _speedOut, float _time, GameObject _obj, int _priority)
    {
    }
}

// ---------- audio ----------

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Normal }

    public static AudioManager instance;
    public AudioMixerGroup MusicMasterGroup;
    public AudioMixerGroup SoundMasterGroup;
    // Prefab of a one-shot sound.
    public GameObject AudioDefault;
    public Transform SoundsParent;

    void Awake()
    {
        instance = this;
    }
}

public class LevelMusic : MonoBehaviour
{
    public static LevelMusic instance;

    void Awake()
    {
        instance = this;
    }

    public void Update()
    {
    }

    // The music stops for the interruption.
    public void Interrupt(float _interruptTime)
    {
        AudioSource source = GetComponent<AudioSource>();
        if (source != null) source.Stop();
    }
}

public class ConstantMusic : MonoBehaviour
{
    public void Update()
    {
    }
}

// A sound setting: clips, volume and pitch, played at a position or looped on its Source.
public class Sound
{
    public AudioSource Source;
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 0.5f;
    public float VolumeRandom;
    public float Pitch = 1f;
    public float PitchRandom;
    public float SpatialBlend = 1f;
    public float FalloffMultiplier = 1f;

    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0) return null;
        AudioManager manager = AudioManager.instance;
        GameObject go = manager != null && manager.AudioDefault != null
            ? UnityEngine.Object.Instantiate(manager.AudioDefault, position, Quaternion.identity, manager.SoundsParent)
            : new GameObject("Sound");
        go.transform.position = position;
        AudioSource source = go.GetComponent<AudioSource>() ?? go.AddComponent<AudioSource>();
        source.clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        source.volume = (Volume + UnityEngine.Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier;
        source.pitch = Pitch + UnityEngine.Random.Range(-PitchRandom, PitchRandom);
        source.spatialBlend = SpatialBlend;
        source.maxDistance *= FalloffMultiplier * falloffMultiplier;
        source.Play();
        return source;
    }

    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier = 1f, float volumeMultiplier = 1f)
    {
        if (Source == null) return;
        if (!playing)
        {
            if (Source.isPlaying) Source.Stop();
            return;
        }
        Source.volume = Volume * volumeMultiplier;
        Source.pitch = Pitch * pitchMultiplier;
        if (!Source.isPlaying)
        {
            if (Sounds != null && Sounds.Length > 0) Source.clip = Sounds[0];
            Source.Play();
        }
    }
}

// ---------- lights ----------

public class PropLight : MonoBehaviour
{
    public Light lightComponent;
    public float originalIntensity;
}

public class PropLightEmission : MonoBehaviour
{
    public Material material;
    public Color originalEmission;
}

// ---------- other managers ----------

public class GameManager : MonoBehaviour
{
    public enum GameEvents { None, Halloween }

    public static GameManager instance;
    // 0 singleplayer, otherwise multiplayer.
    public int gameMode;
    public GameEvents currentGameEvent;

    void Awake()
    {
        instance = this;
    }

    public static bool Multiplayer() => instance != null && instance.gameMode != 0;

    public void GameEventSet(GameEvents _event)
    {
        currentGameEvent = _event;
    }

    // The host sets the event for everyone.
    public void GameEventHostSet(GameEvents _event)
    {
        GameEventSet(_event);
    }
}

public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public List<CosmeticAsset> cosmeticAssets = new List<CosmeticAsset>();

    void Awake()
    {
        instance = this;
    }
}

public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    public string networkRegion = "";

    void Awake()
    {
        instance = this;
    }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;

    void Awake()
    {
        instance = this;
    }
}

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    public GameObject playerAvatarPrefab;

    void Awake()
    {
        instance = this;
    }
}
