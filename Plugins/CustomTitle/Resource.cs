namespace Plugins.CustomTitle;

/// <summary>
/// The default rules file, shipped as a resource of the plug-in.
/// </summary>
internal static class Resource
{
    public static string Text
    {
        get
        {
            using var stream = typeof(Resource).Assembly.GetManifestResourceStream("Plugins.CustomTitle.CustomTitleRules.txt")!;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
