/*
 * Stand-in for the game, holding only what the plug-in calls.
 * The game's HUD pieces the plug-in touches: the scoreboard, the item bar, the level display,
 * token-driven texts, the fonts and the per-player event system.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RoR2.UI
{
    /// <summary>A player's HUD.</summary>
    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instancesList = new List<HUD>();
        private static readonly ReadOnlyCollection<HUD> instancesView = new ReadOnlyCollection<HUD>(instancesList);

        public GameObject scoreboardPanel;

        public static ReadOnlyCollection<HUD> readOnlyInstanceList => instancesView;

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetScoreboardState(bool newState)
        {
            if (scoreboardPanel)
            {
                scoreboardPanel.SetActive(newState);
            }
        }
    }

    /// <summary>The item bar of a HUD.</summary>
    public class ItemInventoryDisplay : MonoBehaviour
    {
        /// <summary>Whether an item shows in the bar: every item that is not hidden.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ItemIsVisible(ItemIndex itemIndex)
        {
            ItemDef def = ItemCatalog.GetItemDef(itemIndex);
            return def && !def.hidden;
        }
    }

    /// <summary>Shows the ambient level.</summary>
    public class AmbientLevelDisplay : MonoBehaviour
    {
        public TextMeshProUGUI text;

        private void Update()
        {
            if (text && Run.instance)
            {
                text.text = "Lv. " + Run.instance.ambientLevelFloor;
            }
        }
    }

    /// <summary>A text that shows the resolved text of a token.</summary>
    public class LanguageTextMeshController : MonoBehaviour
    {
        private string currentToken;

        public string token
        {
            get { return currentToken; }
            set
            {
                currentToken = value;
                TMP_Text label = GetComponent<TMP_Text>();
                if (label)
                {
                    label.text = Language.GetString(value);
                }
            }
        }
    }

    /// <summary>The game's text component.</summary>
    public class HGTextMeshProUGUI : TextMeshProUGUI
    {
        public static TMP_FontAsset defaultLanguageFont => TMP_Settings.defaultFontAsset;
    }

    /// <summary>The event system of one local player.</summary>
    public class MPEventSystem : EventSystem
    {
        public int cursorOpenerCount { get; set; }
    }
}
