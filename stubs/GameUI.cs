// Stand-in for the game's interface that the plug-in reads: the root and game UI with its storage
// window, the windows whose widgets lend their look, the recipe picker, the proliferation arrow and
// the pickup notice. The host (example/) builds the windows and opens the storage window.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIRoot { public static UIRoot instance; public UIGame uiGame; }
public class UIGame
{
    public UIControlPanelWindow controlPanelWindow;
    public UIStorageWindow storageWindow;
    public UIRecipePicker recipePicker;
    public UIAssemblerWindow assemblerWindow;
    public UIStationWindow stationWindow;
    public void ShutStorageWindow() => storageWindow.active = false;
}
public class UIStorageWindow
{
    public bool active;
    public PlanetFactory factory;
    public int storageId;
    public RectTransform windowTrans;
}
public class UIControlPanelWindow { public Font FONT_SAIRASB; public UIControlPanelFilterPanel filterPanel; }
public class UIControlPanelFilterPanel { public UIComboBox sortFilterBox; }
public class UIComboBox : MonoBehaviour { public RectTransform m_DropDownList; public Scrollbar m_Scrollbar; }
public class UIAssemblerWindow { public UIButton copyButton; }
public class UIButton : MonoBehaviour { public Button button; }
public class UIStationWindow : MonoBehaviour { }
public class UIIncArrow : MonoBehaviour { public Image arrowImage; public Sprite[] arrowArray; public int incLevel; }
public static class UIItemup
{
    public static readonly List<(int itemId, int count)> notices = new List<(int, int)>();
    public static void Up(int itemId, int count) => notices.Add((itemId, count));
}

/// <summary>Lists the recipes of the filter's type; a listed recipe that the player picks closes it and goes to onReturn.</summary>
public class UIRecipePicker
{
    public bool active;
    public Action<RecipeProto> onReturn;
    public RectTransform pickerTrans;
    ERecipeType filter;
    readonly List<RecipeProto> shown = new List<RecipeProto>();

    static UIRecipePicker Instance => UIRoot.instance?.uiGame?.recipePicker;
    public static bool isOpened => Instance != null && Instance.active;
    public static void Popup(Vector2 pos, Action<RecipeProto> _onReturn, ERecipeType filter)
    {
        var picker = Instance;
        picker.filter = filter; picker.onReturn = _onReturn; picker.active = true;
        picker.RefreshIcons();
    }
    public static void Close() { if (Instance != null) Instance.active = false; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RefreshIcons()
    {
        shown.Clear();
        var recipes = LDB.recipes.dataArray;
        for (int i = 0; i < recipes.Length; i++)
            if (filter == recipes[i].Type) shown.Add(recipes[i]);
    }
    /// <summary>The player's click on a recipe; false when it is not listed.</summary>
    public bool Pick(RecipeProto recipe)
    {
        if (!active || !shown.Contains(recipe)) return false;
        var callback = onReturn;
        Close();
        callback?.Invoke(recipe);
        return true;
    }
}
