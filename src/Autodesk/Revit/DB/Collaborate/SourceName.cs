namespace Autodesk.Revit.DB.Collaborate
{
    /// <summary>
    /// Source type constants.
    /// </summary>
    public static class SourceName
    {
        /// <summary>
        /// The A360 source.
        /// </summary>
        public const string A360 = "A360";

        /// <summary>
        /// The Forge DM source.
        /// </summary>
        public const string ForgeDm = "ForgeDm";
    }
}
