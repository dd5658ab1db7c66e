// Stand-in for the game's items: an item is a component on its own game object, held in a
// container (pouch, bag, stash) as an inactive child, or lying in the world in a scene.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Item : MonoBehaviour
{
    public int ItemID;
    public string Name = "";
    public Sprite ItemIcon;

    public ItemContainer ParentContainer { get { return transform.parent == null ? null : transform.parent.GetComponent<ItemContainer>(); } }
    public bool IsInWorld { get { return transform.parent == null; } }

    /// <summary>Into a container's transform, or, with no parent, into the world of the active
    /// scene at that place.</summary>
    public void ChangeParent(Transform parent, Vector3 position, Quaternion rotation)
    {
        transform.SetParent(parent, false);
        if (parent == null) SceneManager.MoveGameObjectToScene(gameObject, SceneManager.GetActiveScene());
        transform.localPosition = position;
        transform.localRotation = rotation;
        gameObject.SetActive(parent == null);
    }

    /// <summary>The inventory calls it when the player uses the item; the item's own effect is
    /// the game's, out of the stand-in's reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Use(Character character) { }
}

public class ItemContainer : MonoBehaviour
{
    public IEnumerable<Item> Items { get { return transform.Cast<Transform>().Select(t => t.GetComponent<Item>()).Where(i => i != null); } }
    public int ItemCount(int id) { return Items.Count(i => i.ItemID == id); }
    public bool ContainsOfSameID(int id) { return ItemCount(id) > 0; }
    public bool AddItem(Item item)
    {
        if (item == null) return false;
        item.ChangeParent(transform, Vector3.zero, Quaternion.identity);
        return true;
    }
}

/// <summary>The definitions of the game's items, kept as inactive prefabs.</summary>
public class ResourcesPrefabManager : MonoBehaviour
{
    public static ResourcesPrefabManager Instance;
    readonly Dictionary<int, Item> _prefabs = new Dictionary<int, Item>();

    void Awake() { Instance = this; }

    public Item GetItemPrefab(int id) { return _prefabs.TryGetValue(id, out Item p) ? p : null; }
    public Item FindPrefab(string name) { return _prefabs.Values.FirstOrDefault(p => p.Name == name); }

    public Item AddPrefab(int id, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.SetActive(false);
        Item item = go.AddComponent<Item>();
        item.ItemID = id;
        item.Name = name;
        item.ItemIcon = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        return _prefabs[id] = item;
    }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager Instance;
    void Awake() { Instance = this; }

    /// <summary>A new copy of the item, lying in the world at the origin; null for an unknown ID.</summary>
    public Item GenerateItemNetwork(int id)
    {
        Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(id);
        if (prefab == null) return null;
        Item item = new GameObject(prefab.Name).AddComponent<Item>();
        item.ItemID = id;
        item.Name = prefab.Name;
        item.ItemIcon = prefab.ItemIcon;
        if (prefab.GetComponent<Deployable>() != null) item.gameObject.AddComponent<Deployable>().ParentItem = item;
        return item;
    }

    public void DestroyItem(Item item) { Destroy(item.gameObject); }
}

/// <summary>On a deployable item's object: the game calls both when the player deploys it (kept
/// out of inlining so a hook sees each call); the animation and the deployed state are the game's.</summary>
public class Deployable : MonoBehaviour
{
    public Item ParentItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDeployAnimation() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceiveDeploy() { }
}
