namespace RevitSyncProp
{
    enum SyncFileType
    {
        Unknown = 0,
        Database,
        Xml,
        Json
    }

    enum SqlReadResult
    {
        /// <summary>
        /// Values appear to be column positions of a read result row, so their order must not
        /// change.
        /// </summary>
        ObjIndex = 0,
        TypeID,
        Value,
        Created,
        Updated,
        DType,
        Count
    }
}
