/*
 * Component whose render tree adds nothing.
 */
namespace qWebUI {
    public class _Imports : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
    }
}
}
