/*
 * Stand-in for the SQLite encryption codec, which System.Data.SQLite's Linux x64 native
 * library (SQLite.Interop.dll) lacks: a connection string with Password= calls sqlite3_key.
 * Linked to SQLite.Interop.dll and mapped in its place by System.Data.SQLite.dll.config, it
 * adds sqlite3_key and sqlite3_rekey; they accept any key and leave the file unencrypted.
 */

int sqlite3_key(void *db, const void *key, int length)
{
    return 0; /* SQLITE_OK */
}

int sqlite3_rekey(void *db, const void *key, int length)
{
    return 0; /* SQLITE_OK */
}
