/*
 * Builds and maintains a jackpot board attached to a machine. Attach creates the slot_sign child
 * only once, dressing it with the glTF face when one loads plus a world-space text canvas, and
 * then calls Move. Move can be rerun to refit the board to the machine's bounds and the tuning
 * offsets. It scales the face to the machine width, measures it, and passes the measured size to
 * PlaceLabel so the lettering matches. Each sign rewrites its text from the ledger at most once a
 * second, and RefreshAll forces that on every active sign at once.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace GoldBiter
{
    /// <summary>
    /// The jackpot board on the machine top. With no glTF beside the plugin a plain
    /// panel stands in behind the lettering.
    /// </summary>
    internal class GoldBiterSign : MonoBehaviour
    {
        private const string FontNew = "LegacyRuntime.ttf";
        private const string FontOld = "Arial.ttf";
        private static Font s_font;
        private static bool s_fontTried;
        /// <summary>
        /// Text last written, so an unchanged ledger string causes no UI update.
        /// </summary>
        private string m_shown = "";
        private Text m_text;
        private float m_next;

        public static void Attach(Transform machine, Bounds fitted)
        {
            if (machine == null)
            {
                return;
            }
            // The child's name doubles as the marker that the board is already built.
            if (machine.Find("slot_sign") == null)
            {
                GameObject go = new GameObject("slot_sign");
                go.transform.SetParent(machine, false);
                go.AddComponent<GoldBiterSign>();
                Dress(go.transform);
            }
            Move(machine, fitted);
        }

        public static void Move(Transform machine, Bounds fitted)
        {
            if (machine == null)
            {
                return;
            }
            Transform sign = machine.Find("slot_sign");
            if (sign == null)
            {
                return;
            }
            // Machine scale, floored at 0.2. The pad raises the board as the machine grows: g =
            // 1.5 gives 0.17 × 0.5 = 0.085.
            float g = Mathf.Max(0.2f, GoldBiterTune.Machine);
            float pad = 0.17f * (g - 1f);
            // Board width follows the machine width less 2%, never under 0.7: a 1.0-wide machine
            // at g = 1.5 gives 1.47.
            float width = Mathf.Max(0.7f, fitted.size.x * g * 0.98f);
            float top = fitted.max.y * g + pad;
            sign.localRotation = GoldBiterTune.SignAlignment;
            sign.localScale = Vector3.one;
            // Centred on the machine, 0.02 above its top and 0.04 past its min-z face, then
            // shifted by the tuning offsets.
            sign.localPosition = new Vector3(
                fitted.center.x * g + GoldBiterTune.SignX,
                top + 0.02f + GoldBiterTune.SignY,
                fitted.min.z * g - 0.04f + GoldBiterTune.SignZ);
            float faceW = width;
            // Defaults for the plain board; replaced by the measured face when the art exists.
            float faceH = 0.42f;
            Transform art = sign.Find("sign_art");
            if (art != null)
            {
                // The model measures its own face, so the picture stays true at any width.
                art.localRotation = Quaternion.identity;
                // Resetting first keeps an earlier Move from skewing the new measurement.
                art.localScale = Vector3.one;
                art.localPosition = Vector3.zero;
                Bounds ab = BoundsOf(art, sign);
                // Scale that makes the art as wide as the board: art 2.0 wide, board 1.47,
                // SignScale 1 gives 0.735.
                float ws = width / Mathf.Max(0.05f, ab.size.x) * Mathf.Max(0.2f, GoldBiterTune.SignScale);
                art.localScale = Vector3.one * ws;
                Bounds shown = BoundsOf(art, sign);
                // Shifts the art so its horizontal centre and its bottom sit on the sign origin
                // and its max-z face lies at z = 0.
                art.localPosition = new Vector3(-shown.center.x, -shown.min.y, -shown.max.z);
                // Measured again after the shift to get the final face size, floored at 0.2 each
                // way.
                shown = BoundsOf(art, sign);
                faceW = Mathf.Max(0.2f, shown.size.x);
                faceH = Mathf.Max(0.2f, shown.size.y);
            }
            PlaceLabel(sign, faceW, faceH);
        }

        public static void RefreshAll()
        {
            // Finds active signs only and updates them now instead of waiting for their
            // once-a-second tick.
            GoldBiterSign[] signs =
                Object.FindObjectsByType<GoldBiterSign>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < signs.Length; i++)
            {
                if (signs[i] != null)
                {
                    signs[i].Show();
                }
            }
        }

        private void Update()
        {
            if (Time.time < m_next)
            {
                return;
            }
            m_next = Time.time + 1f;
            Show();
        }

        private void Show()
        {
            if (m_text == null)
            {
                // The lookup is cached; a sign built without a font has no Text and stays as it
                // is.
                m_text = GetComponentInChildren<Text>();
            }
            if (m_text == null)
            {
                return;
            }
            GoldBiterMachine mach = GetComponentInParent<GoldBiterMachine>();
            // A sign with no machine above it reads the ledger under a fixed default type.
            string txt = GoldBiterLedger.SignText(mach != null ? mach.MachineType : "moxxi");
            if (txt == m_shown)
            {
                return;
            }
            m_shown = txt;
            m_text.text = txt;
        }

        /// <summary>Puts the glTF face and the drawn lettering in place.</summary>
        private static void Dress(Transform sign)
        {
            GameObject art = LoadArt();
            if (art != null)
            {
                art.name = "sign_art";
                art.SetActive(true);
                art.transform.SetParent(sign, false);
                // Keep every mesh, drop only the glTF's own colliders.
                Collider[] cols = art.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < cols.Length; i++)
                {
                    if (cols[i] != null)
                    {
                        Object.Destroy(cols[i]);
                    }
                }
            }
            // Runs whether or not the art loaded; without a font the sign keeps only its art.
            EnsureLabel(sign);
        }

        private static void EnsureLabel(Transform sign)
        {
            const string Name = "label";
            const string Sign = "sign_art";
            const string Panel = "panel";
            const string Letters = "text";
            // Rerunning is harmless: an existing label is left as it is.
            if (sign.Find(Name) != null)
            {
                return;
            }
            Font f = Font();
            if (f == null)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: no font for the jackpot sign.");
                return;
            }
            GameObject canvas = new GameObject(Name);
            canvas.transform.SetParent(sign, false);
            Canvas c = canvas.AddComponent<Canvas>();
            // World-space canvas, scaled and placed later by PlaceLabel. Adding a Canvas also
            // gives the object the RectTransform that PlaceLabel reads.
            c.renderMode = RenderMode.WorldSpace;
            // The dark backing panel is added only when there is no glTF face behind the letters.
            if (sign.Find(Sign) == null)
            {
                GameObject pan = new GameObject(Panel,
                    typeof(RectTransform), typeof(Image));
                pan.transform.SetParent(canvas.transform, false);
                Image img = pan.GetComponent<Image>();
                img.color = new Color(0.05f, 0.02f, 0.04f, 0.9f);
                img.raycastTarget = false;
                RectTransform pr = pan.GetComponent<RectTransform>();
                pr.sizeDelta = new Vector2(1000f, 440f);
                pr.anchoredPosition = Vector2.zero;
            }
            GameObject go = new GameObject(Letters,
                typeof(RectTransform), typeof(Text));
            go.transform.SetParent(canvas.transform, false);
            Text t = go.GetComponent<Text>();
            t.font = f;
            t.fontSize = 64;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = new Color(1f, 0.84f, 0.35f);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.text = "JACKPOT";
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(920f, 400f);
            rt.anchoredPosition = Vector2.zero;
            // Set one canvas unit off the panel's plane along -z, so the letters do not sit level
            // with the backing.
            rt.localPosition = new Vector3(0f, 0f, -1f);
        }

        /// <summary>Sizes and places the lettering on the face the picture measured.</summary>
        private static void PlaceLabel(Transform sign, float faceW, float faceH)
        {
            const string Name = "label";
            Transform label = sign.Find(Name);
            if (label == null)
            {
                return;
            }
            RectTransform r = label.GetComponent<RectTransform>();
            if (r == null)
            {
                return;
            }
            // The canvas is 1000 units across, scaled to the face width times TextSize: a 1.47
            // face at TextSize 1 gives 0.00147 per unit.
            float px = faceW / 1000f * Mathf.Max(0.05f, GoldBiterTune.TextSize);
            r.localScale = new Vector3(px, px, px);
            // Height keeps the face's aspect: a face 0.42 high and 1.47 wide gives about 286
            // units.
            r.sizeDelta = new Vector2(1000f, 1000f * faceH / Mathf.Max(0.05f, faceW));
            // Half a turn about the vertical, so the canvas faces opposite its parent's forward.
            r.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // Mid-height of the face, since Move put the face bottom at the origin, and 0.03 off
            // its plane, plus the tuning offsets.
            r.localPosition = new Vector3(
                GoldBiterTune.TextX, faceH * 0.5f + GoldBiterTune.TextY, 0.03f + GoldBiterTune.TextZ);
            const string Letters = "text";
            Transform tx = label.Find(Letters);
            RectTransform trt = tx != null ? tx.GetComponent<RectTransform>() : null;
            if (trt != null)
            {
                // Letters fill 920 of the 1000 width and 86% of the height, leaving a margin on
                // each side.
                trt.sizeDelta = new Vector2(920f, r.sizeDelta.y * 0.86f);
                trt.localPosition = Vector3.zero;
            }
        }

        /// <summary>The picture's measured bounds, in the sign's own space.</summary>
        private static Bounds BoundsOf(Transform art, Transform space)
        {
            Bounds b = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            MeshFilter[] filters = art.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                Mesh mesh = filters[i] != null ? filters[i].sharedMesh : null;
                if (mesh == null)
                {
                    continue;
                }
                Bounds mb = mesh.bounds;
                Vector3 c = mb.center;
                Vector3 e = mb.extents;
                // Each of the mesh's eight local box corners is chosen by the bits of k (bit 0 for
                // x, 1 for y, 2 for z). Each corner goes to world space and then into the sign's
                // space, so rotation and scale of nested meshes count.
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = c + new Vector3(
                        (k & 1) == 0 ? -e.x : e.x,
                        (k & 2) == 0 ? -e.y : e.y,
                        (k & 4) == 0 ? -e.z : e.z);
                    Vector3 p = space.InverseTransformPoint(filters[i].transform.TransformPoint(corner));
                    // The first corner seeds the box; growing a zero box at the origin would
                    // wrongly include the origin.
                    if (!any)
                    {
                        b = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(p);
                    }
                }
            }
            if (!any)
            {
                // With no mesh, assume a face 1 wide, 0.4 high and thin, resting on y = 0.
                b = new Bounds(new Vector3(0f, 0.2f, 0f), new Vector3(1f, 0.4f, 0.05f));
            }
            return b;
        }

        /// <summary>The board's glTF beside the plugin. Null when it is absent or broken.</summary>
        private static GameObject LoadArt()
        {
            string dir = GoldBiterPlugin.PluginDir;
            if (string.IsNullOrEmpty(dir))
            {
                return null;
            }
            // Prefers sign_machine.glb and falls back to sign.glb.
            string path = Path.Combine(dir, "sign_machine.glb");
            if (!File.Exists(path))
            {
                path = Path.Combine(dir, "sign.glb");
            }
            if (!File.Exists(path))
            {
                return null;
            }
            GameObject go = GoldBiterGlb.Load(path);
            if (go == null)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: " + Path.GetFileName(path)
                    + " did not load. The board stays plain.");
                return go;
            }
            GoldBiterPlugin.Log.LogInfo("Gold-Biter: jackpot board from " + Path.GetFileName(path) + ".");
            return go;
        }

        private static Font Font()
        {
            if (s_font != null)
            {
                return s_font;
            }
            // Only one attempt is made; after a failure, later calls return null without retrying.
            if (s_fontTried)
            {
                return null;
            }
            s_fontTried = true;
            try
            {
                // Tries the newer built-in font name, then the older one; any exception leaves no
                // font.
                s_font = Resources.GetBuiltinResource<Font>(FontNew);
                if (s_font == null)
                {
                    s_font = Resources.GetBuiltinResource<Font>(FontOld);
                }
            }
            catch
            {
                s_font = null;
            }
            return s_font;
        }
    }
}
