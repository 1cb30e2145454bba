using GenerativeDesign.Dynamo.PackAndGo.Enums;

namespace GenerativeDesign.Dynamo.PackAndGo.ViewModels
{
    /// <summary>
    /// The user's choice in the dependencies dialog.
    /// </summary>
    public class DependenciesResolveViewModel
    {
        public DependenciesResolveType Selection { get; set; } = DependenciesResolveType.Cancel;
    }
}
