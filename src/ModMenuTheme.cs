/*
 * Holds the menu's colours and builds its pieces from code. Box makes an anchored RectTransform,
 * optionally with an Image, and Caption, Control and Icon add text, outlines and Buttons on top of
 * it. Sizes are given as anchor fractions of the parent rather than pixel offsets. Control and
 * Icon share one set of press tints, and the icon sprites are drawn once into 16-pixel textures
 * and cached.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrisaDex.ModMenu
{
    // Shared palette and small UI builders for the in-game menu, so its
    // controls share one look.
    internal static class ModMenuTheme
    {
        internal static readonly Color Gold = new Color(0.92f, 0.72f, 0.38f);
        internal static readonly Color Muted = new Color(0.64f, 0.56f, 0.42f);
        internal static readonly Color Text = new Color(0.91f, 0.87f, 0.79f);
        internal static readonly Color Panel = new Color(0.10f, 0.075f, 0.055f, 0.99f);
        internal static readonly Color Header = new Color(0.25f, 0.18f, 0.10f, 0.8f);
        internal static readonly Color ButtonFill = new Color(0.24f, 0.18f, 0.12f, 0.98f);
        internal static readonly Color Inset = new Color(0.07f, 0.055f, 0.04f, 0.98f);

        // Font for all captions; when unset, TextMeshPro's default is used.
        internal static TMP_FontAsset Font;
        internal static readonly Color ScrollTrack = new Color(0.10f, 0.08f, 0.055f);
        internal static readonly Color RowFill = new Color(0.17f, 0.13f, 0.085f, 0.96f);

        /// <summary>
        /// The four edges are fractions of the parent and the offsets are zeroed, so (0, 0, 1, 0.5)
        /// fills exactly the lower half. An Image is added only when a colour is given, so a
        /// colourless box draws nothing.
        /// </summary>
        internal static RectTransform Box(
            Transform parent,
            string name,
            float left,
            float bottom,
            float right,
            float top,
            Color? color = null)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(left, bottom);
            rt.anchorMax = new Vector2(right, top);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            if (color.HasValue)
            {
                Image img = go.AddComponent<Image>();
                img.color = color.Value;
            }

            return rt;
        }

        internal static TextMeshProUGUI Caption(
            Transform parent,
            string value,
            float left,
            float bottom,
            float right,
            float top,
            int size,
            Color color,
            FontStyles style = FontStyles.Normal,
            TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            TextMeshProUGUI tmp = Box(parent, "Label", left, bottom, right, top).gameObject.AddComponent<TextMeshProUGUI>();
            if (Font != null)
            {
                // The shared material is taken from the same font asset so the glyphs render with
                // that font's atlas.
                tmp.font = Font;
                tmp.fontSharedMaterial = Font.material;
            }

            tmp.fontSize = size;
            tmp.color = color;
            tmp.text = value;
            tmp.alignment = align;
            tmp.fontStyle = style;
            // Rich text is off so captions show tags literally, and raycasts are off so a caption
            // on a button leaves clicks to the button beneath.
            tmp.richText = false;
            tmp.raycastTarget = false;
            tmp.textWrappingMode = TextWrappingModes.Normal;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            return tmp;
        }

        internal static Button Control(Transform parent, string label, float left, float bottom, float right, float top, Action clicked)
        {
            RectTransform rt = Box(parent, label, left, bottom, right, top, ButtonFill);
            Outline outline = rt.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.47f, 0.37f, 0.24f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);

            Button button = rt.gameObject.AddComponent<Button>();
            // The Image that Box added in ButtonFill is the graphic the button tints.
            button.targetGraphic = rt.GetComponent<Image>();
            Tint(button);

            Caption(rt, label, 0.05f, 0f, 0.95f, 1f, 15, Gold, FontStyles.Normal, TextAlignmentOptions.Center);
            button.onClick.AddListener(() => clicked());
            return button;
        }

        // A box whose image shows a small shape tinted with the colour, as a button with the
        // Control tints. It returns the Selectable so the caller can chain its navigation.
        internal static Selectable Icon(Transform parent, Sprite shape, float left, float bottom, float right, float top, Color color, Action clicked)
        {
            RectTransform rt = Box(parent, shape.name, left, bottom, right, top, color);
            Image image = rt.GetComponent<Image>();
            image.sprite = shape;

            Button button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            Tint(button);
            button.onClick.AddListener(() => clicked());
            return button;
        }

        // The tints that Control and Icon share.
        private static void Tint(Button button)
        {
            // ColorBlock is a struct, so it is copied, edited and assigned back; normal is white
            // so the Image's own colour shows unchanged until it is hovered, pressed or selected.
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.86f, 0.62f);
            colors.pressedColor = new Color(0.8f, 0.59f, 0.32f);
            colors.selectedColor = new Color(1f, 0.9f, 0.7f);
            button.colors = colors;
        }

        // The stop shape: a filled square.
        internal static Sprite Square()
        {
            if (square == null)
            {
                // Pixels 3 to 12 inclusive on both axes give a centred 10 by 10 square; the sprite
                // is built on first use and reused after that.
                square = Shape("Square", (x, y) => x >= 3 && x <= 12 && y >= 3 && y <= 12);
            }

            return square;
        }

        // The play shape: a triangle pointing right.
        internal static Sprite Triangle()
        {
            if (triangle == null)
            {
                // The allowed half-height around the centre row 7.5 shrinks by half a pixel per
                // column: at x = 3 it is 5, covering rows 3 to 12, and at x = 12 it is 0.5,
                // leaving rows 7 and 8 as the tip.
                triangle = Shape("Triangle", (x, y) => x >= 3 && Math.Abs(y - 7.5f) <= (13 - x) * 0.5f);
            }

            return triangle;
        }

        // The remove shape: a diagonal cross.
        internal static Sprite Cross()
        {
            if (cross == null)
            {
                // Two bands three pixels wide along the diagonals x = y and x + y = 15, cut to
                // columns 2 to 13; at x = 2 that lights rows 1 to 3 and 12 to 14.
                cross = Shape("Cross", (x, y) => x >= 2 && x <= 13 && (Math.Abs(x - y) <= 1 || Math.Abs(x + y - 15) <= 1));
            }

            return cross;
        }

        /// <summary>
        /// Static caches, so every menu built in the process shares one sprite per shape.
        /// </summary>
        private static Sprite square;
        private static Sprite triangle;
        private static Sprite cross;

        /// <summary>
        /// Draws a 16-pixel white shape on a clear ground once; the Image's colour tints it.
        /// </summary>
        private static Sprite Shape(string name, Func<int, int, bool> inside)
        {
            // Each pixel is opaque white inside the shape and fully transparent outside; Apply
            // uploads the edits before the sprite is cut from the whole texture with a centred
            // pivot.
            Texture2D texture = new Texture2D(16, 16);
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    texture.SetPixel(x, y, inside(x, y) ? Color.white : new Color(1f, 1f, 1f, 0f));
                }
            }

            texture.Apply();
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }
    }
}
