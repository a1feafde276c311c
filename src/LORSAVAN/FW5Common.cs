/*
 * Shared enums: collision and delete choices for the storage interfaces, and HRESULT status codes.
 */
namespace LORSAVAN
{
    public enum FWCreationCollisionOption
    {
        GenerateUniqueName,
        ReplaceExisting,
        FailIfExists,
        OpenIfExists
    }

    public enum FWStorageDeleteOption
    {
        Default,
        PermanentDelete
    }

    /// <summary>
    /// Negative values have the sign bit set, which under the COM HRESULT convention marks failure;
    /// zero and positive values mean success.
    /// </summary>
    public enum HRESULT
    {
        S_OK = 0,
        S_FALSE = 1,
        S_PT_NO_CONFLICT = 262145,
        E_INVALIDARG =-2147024809,
        E_OUTOFMEMORY =-2147024882,
        ERROR_NOT_FOUND =-2147023728
    }
}
