namespace Finkit.ManicTime.Shared.DocumentTracking
{
    /// <summary>The kinds of tracked document.</summary>
    public static class DocumentTypes
    {
        public const string File = "File";
        public const string WebSite = "WebSite";
    }
}
