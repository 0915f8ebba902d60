/* A stand-in for Windows' esent.dll (ESE) over SQLite: only the calls src/Database.cs makes. */
#include <sqlite3.h>
#include <string.h>

typedef unsigned int ULONG;

static sqlite3 *database;

/* Read-only; the Windows path's backslashes become slashes. */
int JetOpenDatabase(void *sesid, const char *file, const char *connect, ULONG *dbid, ULONG grbit)
{
	char path[4096] = "";
	strncpy(path, file, sizeof(path) - 1);
	for(char *c = path; (c = strchr(c, '\\')); *c = '/');
	*dbid = 1;
	return sqlite3_open_v2(path, &database, SQLITE_OPEN_READONLY, NULL) == SQLITE_OK ? 0 : -1811;
}

int JetCloseDatabase(void *sesid, ULONG dbid, ULONG grbit)
{
	return sqlite3_close(database);
}

int JetGetDatabaseFileInfo(const char *file, int *result, ULONG cbMax, ULONG infoLevel)
{
	ULONG dbid;
	sqlite3_stmt *statement = NULL;
	JetOpenDatabase(NULL, file, NULL, &dbid, 0);
	sqlite3_prepare_v2(database, "PRAGMA page_size", -1, &statement, NULL);
	int error = sqlite3_step(statement) == SQLITE_ROW ? 0 : -1811;
	*result = sqlite3_column_int(statement, 0);
	sqlite3_finalize(statement);
	JetCloseDatabase(NULL, dbid, 0);
	return error;
}

int JetOpenTable(void *sesid, ULONG dbid, const char *table, const void *parameters, ULONG cbParameters, ULONG grbit, sqlite3_stmt **tableid)
{
	char *sql = sqlite3_mprintf("SELECT * FROM \"%w\"", table);
	int error = sqlite3_prepare_v2(database, sql, -1, tableid, NULL);
	sqlite3_free(sql);
	return error == SQLITE_OK ? 0 : -1305;
}

int JetCloseTable(void *sesid, sqlite3_stmt *tableid)
{
	return sqlite3_finalize(tableid);
}

int JetGetTableColumnInfo(void *sesid, sqlite3_stmt *tableid, const char *column, ULONG *result, ULONG cbMax, ULONG infoLevel)
{
	for(result[1] = 0; result[1] < (ULONG)sqlite3_column_count(tableid); result[1]++)
	{
		if(strcmp(sqlite3_column_name(tableid, result[1]), column) == 0) return 0;
	}
	return -1507;
}

int JetMove(void *sesid, sqlite3_stmt *tableid, int cRow, ULONG grbit)
{
	if(cRow == (int)0x80000000) sqlite3_reset(tableid);
	return sqlite3_step(tableid) == SQLITE_ROW ? 0 : -1603;
}

/* INTEGER as 8 little-endian bytes, TEXT as UTF-16LE, a BLOB as stored. */
int JetRetrieveColumn(void *sesid, sqlite3_stmt *tableid, ULONG columnid, void *data, ULONG cbData, ULONG *pcbActual, ULONG grbit, void *retinfo)
{
	int type = sqlite3_column_type(tableid, columnid);
	long long number = sqlite3_column_int64(tableid, columnid);
	const void *value = type == SQLITE_TEXT ? sqlite3_column_text16(tableid, columnid) : type == SQLITE_BLOB ? sqlite3_column_blob(tableid, columnid) : &number;
	*pcbActual = type == SQLITE_TEXT ? sqlite3_column_bytes16(tableid, columnid) : type == SQLITE_BLOB ? sqlite3_column_bytes(tableid, columnid) : type == SQLITE_NULL ? 0 : 8;
	memcpy(data, value, *pcbActual < cbData ? *pcbActual : cbData);
	return type == SQLITE_NULL ? 1004 : *pcbActual > cbData ? 1006 : 0;
}

int JetSetSystemParameter(void *pinstance, void *sesid, ULONG paramid, void *lParam, const char *szParam) { return 0; }
int JetCreateInstance(void **pinstance, const char *name) { return 0; }
int JetInit(void *pinstance) { return 0; }
int JetTerm(void *instance) { return 0; }
int JetBeginSession(void *instance, void **psesid, const char *user, const char *password) { *psesid = (void *)1; return 0; }
int JetEndSession(void *sesid, ULONG grbit) { return 0; }
int JetAttachDatabase(void *sesid, const char *file, ULONG grbit) { return 0; }
int JetDetachDatabase(void *sesid, const char *file) { return 0; }
