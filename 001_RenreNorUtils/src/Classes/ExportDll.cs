namespace RenreNor.Utils.Classes
{
    /// <summary>
    /// Holds the progress callback type that long-running calls (AukroLib.ImportOffers) report through.
    /// </summary>
    public class ExportDll
    {
        /// <summary>
        /// Progress report: an error message (isError), or a percentage and/or an information message.
        /// </summary>
        public delegate void ProgressCallback(bool isError, string percent, string message);
    }
}
