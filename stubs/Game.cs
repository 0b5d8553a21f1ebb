// Stand-in for the game the plug-in is made for: the pause screen, the pause switch, the input tick
// and the label localizer that the plug-in looks up by name, and GameScene, which builds the two
// scenes the host can load in code. Not the game: only what the plug-in touches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cleverous.Prodigy.Input;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Tableflip
{
    public class PauseUI : MonoBehaviour
    {
        private Button resumeButton;
        private Button optionsButton;
        private Button saveQuitButton;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            Button[] buttons = GetComponentsInChildren<Button>(true);
            resumeButton = buttons[0];
            optionsButton = buttons[1];
            saveQuitButton = buttons[2];
        }

        // The menu button opens the pause screen, pausing the game, or closes it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMenuButton()
        {
            bool open = !gameObject.activeSelf;
            gameObject.SetActive(open);
            Fate.SetPause(open);
            if (open && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(resumeButton.gameObject);
            }
        }
    }

    public static class Fate
    {
        public static void SetPause(bool paused)
        {
            Time.timeScale = paused ? 0f : 1f;
        }
    }

    public static class GameScene
    {
        private static readonly List<GameObject> Loaded = new List<GameObject>();
        private static readonly TMP_FontAsset Font = new TMP_FontAsset { name = "Game Font", material = new Material() };

        // The game's scene: an overlay canvas holding the pause screen, inactive, whose panel's
        // button column holds Resume, Options and Save & Quit.
        public static void LoadPause()
        {
            Canvas canvas = Begin("Canvas");
            GameObject pauseScreen = Child(canvas.transform, "Pause", 0f, 0f, 1f, 1f, Vector2.zero);
            pauseScreen.SetActive(false);
            PauseUI pause = pauseScreen.AddComponent<PauseUI>();
            GameObject panel = Child(pauseScreen.transform, "Panel", 0.5f, 0.5f, 0.5f, 0.5f, new Vector2(420f, 264f));
            GameObject column = Child(panel.transform, "Buttons", 0f, 0f, 1f, 1f, Vector2.zero);
            Button resume = MenuButton(column.transform, "Resume", 0);
            Button options = MenuButton(column.transform, "Options", 1);
            MenuButton(column.transform, "Save & Quit", 2);
            resume.onClick.AddListener(pause.OnMenuButton);
            options.onClick.AddPersistentListener(() => Console.WriteLine("[game] Options page"));
        }

        // A play scene without a pause screen: the HUD's overlay canvas, the cursor locked and hidden.
        public static void LoadPlay()
        {
            Begin("HUD");
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        private static Canvas Begin(string canvasName)
        {
            foreach (GameObject old in Loaded)
            {
                Object.DestroyImmediate(old);
            }

            Loaded.Clear();
            Time.timeScale = 1f;
            Loaded.Add(new GameObject("EventSystem", typeof(EventSystem)));
            Loaded.Add(new GameObject("Input", typeof(InputBroker)));
            var canvas = new GameObject(canvasName, typeof(RectTransform), typeof(Canvas));
            Loaded.Add(canvas);
            return canvas.GetComponent<Canvas>();
        }

        private static GameObject Child(Transform parent, string name, float left, float bottom, float right, float top, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = new Vector2(left, bottom);
            rect.anchorMax = new Vector2(right, top);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = size;
            return go;
        }

        private static Button MenuButton(Transform column, string caption, int row)
        {
            GameObject go = Child(column, caption, 0f, 1f, 1f, 1f, new Vector2(0f, 60f));
            ((RectTransform)go.transform).anchoredPosition = new Vector2(0f, -36f - (66f * row));
            var button = go.AddComponent<Button>();
            button.targetGraphic = go.AddComponent<Image>();
            GameObject label = Child(go.transform, "Label", 0f, 0f, 1f, 1f, Vector2.zero);
            var text = label.AddComponent<TextMeshProUGUI>();
            text.font = Font;
            text.text = caption;
            label.AddComponent<Localize>().Term = caption;
            return button;
        }
    }
}

namespace Cleverous.Prodigy.Input
{
    // The game's input tick, run once every frame.
    public class InputBroker : MonoBehaviour
    {
        private void Update()
        {
            ManagedTick();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ManagedTick()
        {
        }
    }
}

// Writes its own text into the label on its object every frame.
public class Localize : MonoBehaviour
{
    public string Term;

    private void Update()
    {
        GetComponent<TMP_Text>().text = Term;
    }
}
