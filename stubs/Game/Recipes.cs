// Stand-in for the game's crafting: the recipe manager with the game's recipes, the recipes a
// character has learned, and the ingredient categories ("any bread"...).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Recipe
{
    public enum CraftingType { Alchemy, Cooking, Survival }

    public string UID;
    public int RecipeID;
    public CraftingType CraftingStationType;
    public ItemQuantity[] Results;
    public RecipeIngredient[] Ingredients;
}

public class ItemQuantity
{
    public Item RefItem;
    public int Quantity = 1;
}

/// <summary>Either an item, or a category of items.</summary>
public class RecipeIngredient
{
    public Item AddedIngredient;
    public TagSourceSelector AddedIngredientType;
}

public class Tag
{
    public string UID, TagName;
}

public struct UID
{
    public string m_value;
}

/// <summary>The category an ingredient asks for, as the game keeps it: the tag, and its UID.</summary>
public class TagSourceSelector
{
    public Tag m_cachedObj;
    public UID m_selectedUID;
}

/// <summary>The ingredient categories of the game.</summary>
public class TagSourceManager : MonoBehaviour
{
    public Tag m_anyBreadTag = new Tag { UID = "tag-pain", TagName = "Pain" };
    public Tag m_anyMeatTag = new Tag { UID = "tag-viande", TagName = "Viande" };
    public Tag m_anyVegetableTag = new Tag { UID = "tag-legume", TagName = "Légume" };
    public Tag m_waterTag = new Tag { UID = "tag-eau", TagName = "Eau" };
}

public class RecipeManager : MonoBehaviour
{
    public static RecipeManager Instance;
    Dictionary<string, Recipe> m_recipes = new Dictionary<string, Recipe>();
    void Awake() { Instance = this; }

    public IEnumerable<Recipe> Recipes { get { return m_recipes.Values; } }

    /// <summary>A recipe giving the named item, from items (by name) and categories (a Tag).</summary>
    public void Add(Recipe.CraftingType station, string result, int quantity, params object[] ingredients)
    {
        var r = new Recipe { UID = "recette-" + (m_recipes.Count + 1), RecipeID = m_recipes.Count + 1, CraftingStationType = station };
        r.Results = new[] { new ItemQuantity { RefItem = ResourcesPrefabManager.Instance.FindPrefab(result), Quantity = quantity } };
        r.Ingredients = ingredients.Select(i => i is Tag t
            ? new RecipeIngredient { AddedIngredientType = new TagSourceSelector { m_cachedObj = t, m_selectedUID = new UID { m_value = t.UID } } }
            : new RecipeIngredient { AddedIngredient = ResourcesPrefabManager.Instance.FindPrefab((string)i) }).ToArray();
        m_recipes[r.UID] = r;
    }
}

public class CharacterRecipeKnowledge
{
    readonly HashSet<string> _learned = new HashSet<string>();
    public bool IsRecipeLearned(string recipeUID) { return _learned.Contains(recipeUID); }
    public void LearnRecipe(Recipe recipe) { _learned.Add(recipe.UID); }
}
