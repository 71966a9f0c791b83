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
        /// Column positions in a row of the property value queries, so their order must not
        /// change; Count is the number of columns.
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
