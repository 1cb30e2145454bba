/*
 * Holds the English texts of the dependency install prompt as constants: its title, its message,
 * the Install and Cancel labels, and the text for a failed install.
 */
namespace GenerativeDesign.Dynamo.PackAndGo.Properties
{
    /// <summary>
    /// The texts of Pack and Go.
    /// </summary>
    internal static class Resources
    {
        internal const string ResolveDependencies_UI_Title = "Graph Dependencies";

        internal const string ResolveDependencies_UI_Message = "This graph comes with custom nodes that are missing or different in your Dynamo definitions folder. Do you want to install them?";

        internal const string ResolveDependencies_UI_Install = "Install";

        internal const string ResolveDependencies_UI_Cancel = "Cancel";

        internal const string ResolveDependencies_UI_Failed_To_Install_Dependencies = "The graph's dependencies could not be installed.";
    }
}
