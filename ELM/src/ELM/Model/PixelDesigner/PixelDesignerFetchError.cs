/*
 * Enumerates the outcomes a design fetch reports, from None through the failure kinds listed after
 * it.
 */
namespace ELM.Model.PixelDesigner
{
    public enum PixelDesignerFetchError
    {
        /// <summary>No failure was registered.</summary>
        None,
        Unreachable,
        Refused,
        DesignNotFound,
        NotExportable,
        TooManyRequests,
        ServerError,
        TooLarge
    }
}
