// The start's shapes for the Draft scene: the one Draft its parts share, and the children their code reads.
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Start
{
    public static class DraftShapes
    {
        public static void Register()
        {
            // The kit gives each Draft field a Draft of its own; the scene holds one, the outermost,
            // which its option and pick containers point back at.
            SceneKit.Shape<Draft>(draft =>
            {
                if (draft.transform.parent != null && draft.transform.parent.GetComponentInParent<Draft>(true) != null)
                    return;
                foreach (Draft other in draft.GetComponentsInChildren<Draft>(true))
                    if (other != null && other != draft)
                        Object.DestroyImmediate(other.gameObject);
                if (draft.CardHistogram != null)
                    Object.DestroyImmediate(draft.CardHistogram.gameObject);
                draft.CardHistogram = MenuShapes.Histogram(SceneKit.Child(draft.gameObject, "CardHistogram"));
                // A selected option shows its card's tooltips through the scene's tooltip manager.
                if (draft.GetComponentInChildren<UITooltipManager>(true) == null)
                    SceneKit.Add<UITooltipManager>(SceneKit.Child(draft.gameObject, "UITooltipManager"));
                DraftOptionContainer options = draft.DraftOptionContainer;
                options.Draft = draft;
                // Its Begin button is given translated text.
                options.BeginButton.LocalizeText = false;
                draft.DraftPicksContainer.Draft = draft;
                // The options are dealt onto six card targets (three for paths and powers); each colour
                // weight shows in a label whose mouse-over gives its share.
                for (int i = 0; i < options.CardTargets.Length; i++)
                    options.CardTargets[i] = SceneKit.Child(options.gameObject, "CardTarget" + i).transform;
                for (int i = 0; i < options.PathTargets.Length; i++)
                    options.PathTargets[i] = SceneKit.Child(options.gameObject, "PathTarget" + i).transform;
                int colours = SDraft.GetDefaultColorWeights().Count;
                options.ColorWeightLabels = new Text[colours];
                options.ColorWeightMouseOvers = new MouseOver[colours];
                for (int i = 0; i < colours; i++)
                {
                    GameObject weight = SceneKit.Child(options.ColorWeightPanel, "ColorWeight" + i);
                    options.ColorWeightLabels[i] = weight.AddComponent<Text>();
                    options.ColorWeightMouseOvers[i] = SceneKit.Add<MouseOver>(weight);
                }
                // The canvas is drawn by the scene's camera, as the deck editor's is, so the options' colliders lie in
                // its view: the options in two rows of three (paths and powers in the upper one) about the screen's
                // middle, each card dealt at 100 times its size (250 by 350 pixels), Begin below them. The picks'
                // list is a column at the screen's right edge, its slugs (240 by 48 pixels) one below the other.
                Canvas canvas = draft.GetComponentInParent<Canvas>();
                canvas.worldCamera = Camera.main;
                MenuShapes.DrawnByCamera(canvas);
                options.DefaultCardScale = 100f / Screen.height;
                options.gameObject.AddComponent<FirstLayout>().Size = new Vector2(Screen.width, Screen.height);
                for (int i = 0; i < options.CardTargets.Length; i++)
                    options.CardTargets[i].localPosition = new Vector3(300f * (i % 3 - 1), i < 3 ? 190f : -190f, 0f);
                for (int i = 0; i < options.PathTargets.Length; i++)
                    options.PathTargets[i].localPosition = new Vector3(300f * (i - 1), 190f, 0f);
                options.BeginButton.transform.localPosition = new Vector3(0f, -420f, 0f);
                DraftPicksContainer picks = draft.DraftPicksContainer;
                Object.DestroyImmediate(picks.CanvasScaler.gameObject);
                picks.DefaultSlugScale = picks.DefaultPathSlugScale = 1f / Screen.height;
                picks.DefaultSlugCell = picks.DefaultPathSlugCell = new Vector2(240f, 48f) / Screen.height;
                picks.transform.localPosition = new Vector3(780f, 0f, 0f);
                picks.Content.localPosition = new Vector3(-120f, 400f, 0f);
                picks.gameObject.AddComponent<FirstLayout>().Size = new Vector2(300f, 900f);
            });
        }

        /// <summary>
        /// Unity's first layout of a container, which the engine stand-in leaves undone: once the scene runs its rect takes
        /// its size, so the container reckons the sizes of the cards or slugs it holds from it.
        /// </summary>
        public class FirstLayout : MonoBehaviour
        {
            public Vector2 Size;

            private void Start()
            {
                ((RectTransform)transform).sizeDelta = Size;
            }
        }

        /// <summary>A gauntlet's or arena's panel buttons, in a row below the panel's middle, clear of its texts and stage list.</summary>
        internal static void RunButtons(params ProxyButton[] row) => MenuShapes.Row(-300f, 250f, row);
    }
}
