/*
 * Marks a POI as either changed or deleted.
 */
namespace IxveTix
{
    public enum PoiChangedType
    {
        Changed,
        Deleted,
    }
}
