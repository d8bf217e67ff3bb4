namespace IxveTix
{
    /// <summary>
    /// What the next sync does with an image (ImageItem.Update); the values follow Feature.Updated.
    /// </summary>
    public enum SyncActions
    {
        NoChange = 1,
        DeleteOnServer = 2,
        UpdateOnServer = 3,
    }
}
