/*
 * Base for export and import runners that subclasses implement; Dispose only suppresses
 * finalization and releases nothing.
 */
namespace TaldeRia.Services
{
    internal abstract class _uowBase : System.IDisposable
    {
        #region abstract


        public abstract void Export();

        public abstract void Import();

        #endregion abstract

        #region IDispose

        public void Dispose()
        {
            System.GC.SuppressFinalize(this);
        }

        #endregion IDispose
    }
}
