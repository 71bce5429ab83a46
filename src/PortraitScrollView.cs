namespace BrisaTec.Ccg {

//---------------------------------------------------------------------------------------------------------------------

public class PortraitScrollView: SlugScrollView<PortraitSlug> {
}

}
