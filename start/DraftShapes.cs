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
            });
        }
    }
}
