// Stand-in for the game's menus: the player's UI canvas with its menus, the Journal menu
// (QuestLogDisplay) among them, and the info notifications, printed as they come.
using System;
using UnityEngine;
using UnityEngine.UI;

public enum MenuScreens { QuestLog }

public class CharacterUI : MonoBehaviour
{
    public Character TargetCharacter;
    public QuestLogDisplay QuestLog;

    public void ShowMenu(MenuScreens menu) { QuestLog.gameObject.SetActive(true); }
    public void HideMenu(MenuScreens menu, bool instant) { QuestLog.gameObject.SetActive(false); }
    public bool GetIsMenuDisplayed(MenuScreens menu) { return QuestLog.IsDisplayed; }
    public void ShowInfoNotification(string text) { Console.WriteLine("[notification] " + text); }
}

public class QuestLogDisplay : MonoBehaviour
{
    public CharacterUI m_characterUI;
    public Text m_lblQuestTitle;
    public bool IsDisplayed { get { return gameObject.activeInHierarchy; } }
}
