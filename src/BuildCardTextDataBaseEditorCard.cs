namespace BrisaTec.Ccg
{
    /// <summary>
    /// Editor cards use the default text settings, marked as editor text.
    /// </summary>
    public class BuildCardTextDataBaseEditorCard : BuildCardTextDataBase
    {
        public override bool IsEditor
        {
            get { return true; }
        }
    }
}
