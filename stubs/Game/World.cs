// Stand-in for the game's world: its clock, its areas, and one call that builds the world in a
// first scene, for the host and the tests alike. The player, their menus and the game's
// managers are kept across scenes; what lies in a scene goes with it. What the player's
// containers hold is the game's save, written when the game quits.
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class EnvironmentConditions : MonoBehaviour
{
    /// <summary>Hours since the start of the game.</summary>
    public static double GameTime;
    public static EnvironmentConditions Instance;
    void Awake() { Instance = this; }

    public float TimeOfDay { get { return (float)(GameTime % 24.0); } }
}

public class AreaManager : MonoBehaviour
{
    public static AreaManager Instance;
    void Awake() { Instance = this; }
    public Area CurrentArea;
}

public class Area
{
    readonly string _name;
    public Area(string name) { _name = name; }
    public string GetName() { return _name; }
}

public class World
{
    public const string FirstScene = "Maison";
    public const int JournalId = 9810001, BreadId = 4000010;

    public Character Player;
    int _spawned;

    /// <summary>The game's enemies by name key: max health, impact resistance, faction and
    /// resistances by DamageType; any other key gets the last line's.</summary>
    static readonly (string Key, float Hp, float Impact, Faction Faction, float[] Res)[] Enemies =
    {
        ("Enemy_Bandit", 220f, 20f, Faction.Bandits, new[] { 0.1f, 0f, 0f, -0.2f, 0f, 0f }),
        ("Enemy_Wolf", 130f, 10f, Faction.Wildlife, new[] { 0f, 0f, 0.2f, 0f, 0.5f, -0.3f }),
        ("Enemy_Hyena", 90f, 5f, Faction.Wildlife, new[] { 0f, 0f, 0f, 0f, 0f, -0.1f }),
        ("", 100f, 10f, Faction.Wildlife, new float[6]),
    };

    /// <summary>The world of the first scene; the player's containers come from the save file if
    /// there is one, else the player starts with a bread in the pouch.</summary>
    public static World Build(string saveFile)
    {
        var world = new World();
        LoadScene(FirstScene);
        EnvironmentConditions.GameTime = 8.0;
        GameObject game = Kept(new GameObject("Game"));
        game.AddComponent<CharacterManager>().SaveFile = saveFile;
        game.AddComponent<ItemManager>();
        game.AddComponent<EnvironmentConditions>();
        game.AddComponent<LocalizationManager>();
        game.AddComponent<AreaManager>().CurrentArea = new Area(FirstScene);
        ResourcesPrefabManager prefabs = game.AddComponent<ResourcesPrefabManager>();
        prefabs.AddPrefab(JournalId, "Journal d'aventurier");
        prefabs.AddPrefab(BreadId, "Pain");
        string[] items = { "Eau claire", "Herbe des marais", "Bâton", "Lin", "Bois", "Fer", "Potion de soin", "Ragoût", "Sandwich", "Torche", "Flèches" };
        for (int i = 0; i < items.Length; i++) prefabs.AddPrefab(4000020 + 10 * i, items[i]);
        prefabs.AddPrefab(5000010, "Feu de camp").gameObject.AddComponent<Deployable>();
        prefabs.AddPrefab(5000020, "Tente").gameObject.AddComponent<Deployable>();
        TagSourceManager tags = game.AddComponent<TagSourceManager>();
        RecipeManager recipes = game.AddComponent<RecipeManager>();
        recipes.Add(Recipe.CraftingType.Alchemy, "Potion de soin", 1, "Eau claire", "Herbe des marais", "Herbe des marais");
        recipes.Add(Recipe.CraftingType.Cooking, "Ragoût", 1, tags.m_anyMeatTag, tags.m_anyVegetableTag, tags.m_waterTag);
        recipes.Add(Recipe.CraftingType.Cooking, "Sandwich", 1, tags.m_anyBreadTag, tags.m_anyMeatTag);
        recipes.Add(Recipe.CraftingType.Survival, "Torche", 1, "Bâton", "Lin");
        recipes.Add(Recipe.CraftingType.Survival, "Flèches", 3, "Bois", "Fer");
        recipes.Add(Recipe.CraftingType.Survival, "Flèches", 5, "Bois", "Fer");
        Kept(new GameObject("EventSystem")).AddComponent<EventSystem>();

        GameObject pgo = Kept(new GameObject("Joueur"));
        pgo.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        Character player = world.Player = pgo.AddComponent<Character>();
        player.UID = "joueur-1";
        player.Name = "Elwen";
        player.IsLocalPlayer = true;
        player.Inventory = new CharacterInventory { Pouch = Container(pgo, "Poche"), Bag = Container(pgo, "Sac") };
        player.Stash = Container(pgo, "Coffre");
        if (!File.Exists(saveFile)) player.Inventory.TakeItemToPouch(ItemManager.Instance.GenerateItemNetwork(BreadId));
        else
            foreach (string[] line in File.ReadAllLines(saveFile).Select(l => l.Split('=')))
                foreach (string id in line[1].Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                    pgo.transform.Find(line[0]).GetComponent<ItemContainer>().AddItem(ItemManager.Instance.GenerateItemNetwork(int.Parse(id)));
        BuildMenus(player);
        return world;
    }

    /// <summary>A character of the active scene, DIST metres ahead of the player: an enemy of
    /// that name key with its stats, or, not AI, another player.</summary>
    public Character Spawn(string name, string locKey, float distance, bool ai)
    {
        var go = new GameObject(name);
        go.transform.position = Player.transform.position + Player.transform.forward * distance;
        Character c = go.AddComponent<Character>();
        c.UID = "pnj-" + ++_spawned;
        c.Name = name;
        c.m_nameLocKey = locKey;
        c.IsAI = ai;
        var e = Enemies.FirstOrDefault(x => x.Key == locKey || x.Key == "");
        c.Faction = ai ? e.Faction : Faction.Player;
        c.Stats.m_maxHealthStat.BaseValue = c.Stats.m_maxHealthStat.CurrentValue = c.Health = e.Hp;
        c.Stats.m_totalImpactResistance = e.Impact;
        c.Stats.m_damageResistance = (float[])e.Res.Clone();
        return c;
    }

    /// <summary>The player deploys the item of that name where they stand: the game plays the
    /// deploy animation, then deploys it.</summary>
    public void Deploy(string itemName)
    {
        Item item = ItemManager.Instance.GenerateItemNetwork(ResourcesPrefabManager.Instance.FindPrefab(itemName).ItemID);
        item.ChangeParent(null, Player.transform.position, Player.transform.rotation);
        Deployable deployable = item.GetComponent<Deployable>();
        deployable.StartDeployAnimation();
        deployable.OnReceiveDeploy();
    }

    /// <summary>The player's UI: Canvas > CharacterMenus > QuestLogDisplay, the Journal menu
    /// hidden until the game shows it.</summary>
    public static CharacterUI BuildMenus(Character player)
    {
        GameObject canvas = Kept(new GameObject("MenuCanvas", typeof(RectTransform), typeof(Canvas)));
        CharacterUI ui = player.CharacterUI = canvas.AddComponent<CharacterUI>();
        ui.TargetCharacter = player;
        GameObject menus = Child("CharacterMenus", canvas);
        menus.AddComponent<CanvasGroup>();
        GameObject ql = Child("QuestLogDisplay", menus);
        ui.QuestLog = ql.AddComponent<QuestLogDisplay>();
        ui.QuestLog.m_characterUI = ui;
        ui.QuestLog.m_lblQuestTitle = Child("Title", ql).AddComponent<Text>();
        ui.QuestLog.m_lblQuestTitle.font = new Font { name = "Plume" };
        ql.SetActive(false);
        return ui;
    }

    /// <summary>The game loads a scene; the current area takes its name.</summary>
    public static void LoadScene(string name)
    {
        SceneManager.LoadScene(name);
        if (AreaManager.Instance != null) AreaManager.Instance.CurrentArea = new Area(name);
    }

    static GameObject Kept(GameObject go) { Object.DontDestroyOnLoad(go); return go; }

    static GameObject Child(string name, GameObject parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static ItemContainer Container(GameObject owner, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(owner.transform, false);
        return go.AddComponent<ItemContainer>();
    }
}
