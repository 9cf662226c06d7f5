/*
 * Keeps a local SQLite database that caches fetched pages and looked-up records so they can be
 * served again without fetching them anew. Each public method opens its own connection through
 * Open, runs one statement (or, in StoreNames, one transaction) and disposes it, so no connection
 * is shared between calls. The constructor creates the six tables before any other call can run.
 * Page rows carry an expiry and an etag: TryGetFreshPage accepts only rows not yet near expiry,
 * TryGetStalePage returns any stored row with its etag, and RefreshExpiry moves an expiry without
 * rewriting the body. Every store method upserts, so writing a key again replaces the earlier row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;

sealed class EsiSqliteCache
{
    /// <summary>
    /// Path handed to SQLite as the Data Source each time Open builds a connection.
    /// </summary>
    private readonly string _databasePath;

    public EsiSqliteCache(string databasePath)
    {
        _databasePath = databasePath;
        // A bare file name gives an empty directory part, so nothing is created and the file lands
        // in the working directory.
        var directoryPath = System.IO.Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            // The directory must exist before SQLite can create the file, and Initialize opens it
            // on the very next step.
            System.IO.Directory.CreateDirectory(directoryPath);
        }

        // Runs in the constructor so every table exists before any read or write; the
        // create-if-not-exists statements leave existing tables and data untouched.
        Initialize();
    }

    public bool TryGetFreshPage(string cacheKey, out string body, out int pages)
    {
        // A row counts as fresh only if it expires more than 15 seconds from now: with the current
        // time at 12:00:00, an expiry of 12:00:10 fails and one of 12:00:20 passes. An unparsable
        // expiry reads as MinValue, so it is never fresh.
        return TryGetPage(cacheKey, out body, out pages, out _, out var expiresUtc)
            && expiresUtc > DateTimeOffset.UtcNow.AddSeconds(15);
    }

    /// <summary>
    /// Ignores expiry entirely, so an expired row is still returned, together with its etag (""
    /// when none was stored).
    /// </summary>
    public bool TryGetStalePage(string cacheKey, out string body, out int pages, out string etag)
    {
        return TryGetPage(cacheKey, out body, out pages, out etag, out _);
    }

    /// <summary>
    /// Inserts or replaces the whole row for cacheKey and stamps fetched_utc with the current time.
    /// </summary>
    public void StorePage(
        string cacheKey,
        string body,
        int pages,
        DateTimeOffset expiresUtc,
        string etag)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            insert into esi_cache(cache_key, body, pages, expires_utc, etag, fetched_utc)
            values ($cache_key, $body, $pages, $expires_utc, $etag, $fetched_utc)
            on conflict(cache_key) do update set
                body = excluded.body,
                pages = excluded.pages,
                expires_utc = excluded.expires_utc,
                etag = excluded.etag,
                fetched_utc = excluded.fetched_utc;
            """;
        command.Parameters.AddWithValue("$cache_key", cacheKey);
        command.Parameters.AddWithValue("$body", body);
        command.Parameters.AddWithValue("$pages", pages);
        // Times are stored as round-trip "O" text of the UTC value, ending in Z, which TryGetPage
        // parses back.
        command.Parameters.AddWithValue("$expires_utc", expiresUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$etag", etag);
        command.Parameters.AddWithValue("$fetched_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Only updates an existing row; for an unknown key the update matches nothing and no row is
    /// created.
    /// </summary>
    public void RefreshExpiry(string cacheKey, DateTimeOffset expiresUtc)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            update esi_cache set expires_utc = $expires_utc where cache_key = $cache_key;
            """;
        command.Parameters.AddWithValue("$cache_key", cacheKey);
        command.Parameters.AddWithValue("$expires_utc", expiresUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// On a miss, name still holds a placeholder with the requested id and empty category and name,
    /// so callers must check the return value.
    /// </summary>
    public bool TryGetName(long id, out EsiName name)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            select category, name from esi_names where id = $id;
            """;
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        if (reader.Read())
        {
            name = new EsiName(reader.GetString(0), id, reader.GetString(1));
            return true;
        }

        name = new EsiName("", id, "");
        return false;
    }

    /// <summary>
    /// All rows go through one transaction, so they become visible together at Commit; if a write
    /// throws, the transaction is disposed uncommitted and none of the batch is kept.
    /// </summary>
    public void StoreNames(IEnumerable<EsiName> names)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // An id that appears twice in names ends up with the values of its last occurrence,
        // because each insert upserts on id.
        foreach (var name in names)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                insert into esi_names(id, category, name, fetched_utc)
                values ($id, $category, $name, $fetched_utc)
                on conflict(id) do update set
                    category = excluded.category,
                    name = excluded.name,
                    fetched_utc = excluded.fetched_utc;
                """;
            command.Parameters.AddWithValue("$id", name.Id);
            command.Parameters.AddWithValue("$category", name.Category);
            command.Parameters.AddWithValue("$name", name.Name);
            // Each name gets its own timestamp taken as it is written, so stamps within one batch
            // can differ slightly.
            command.Parameters.AddWithValue("$fetched_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }

        // An empty names sequence still opens and commits a transaction that changes nothing.
        transaction.Commit();
    }

    /// <summary>
    /// On a miss, detail holds the requested type id with an empty name and group id 0.
    /// </summary>
    public bool TryGetTypeDetail(int typeId, out EsiTypeDetail detail)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            select name, group_id from esi_type_details where type_id = $type_id;
            """;
        command.Parameters.AddWithValue("$type_id", typeId);
        using var reader = command.ExecuteReader();
        if (reader.Read())
        {
            detail = new EsiTypeDetail(typeId, reader.GetString(0), reader.GetInt32(1));
            return true;
        }

        detail = new EsiTypeDetail(typeId, "", 0);
        return false;
    }

    public void StoreTypeDetail(EsiTypeDetail detail)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            insert into esi_type_details(type_id, name, group_id, fetched_utc)
            values ($type_id, $name, $group_id, $fetched_utc)
            on conflict(type_id) do update set
                name = excluded.name,
                group_id = excluded.group_id,
                fetched_utc = excluded.fetched_utc;
            """;
        command.Parameters.AddWithValue("$type_id", detail.TypeId);
        command.Parameters.AddWithValue("$name", detail.Name);
        command.Parameters.AddWithValue("$group_id", detail.GroupId);
        command.Parameters.AddWithValue("$fetched_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Matches names that contain query anywhere; % or _ inside query act as LIKE wildcards rather
    /// than literal characters.
    /// </summary>
    public List<EsiTypeDetail> SearchTypeDetails(string query, int limit)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Sorts names that start with the query first, then shorter names, then alphabetically:
        // for query "or", "Ore" (prefix) comes before "Core" (4 letters), which comes before "Core
        // Ore".
        command.CommandText =
            """
            select type_id, name, group_id
            from esi_type_details
            where name like $query
            order by
                case when lower(name) like lower($prefix) then 0 else 1 end,
                length(name),
                name
            limit $limit;
            """;
        // SQLite's LIKE ignores case for ASCII letters, so "or" also matches "ORE".
        command.Parameters.AddWithValue("$query", $"%{query}%");
        command.Parameters.AddWithValue("$prefix", $"{query}%");
        // SQLite treats a negative limit as no upper bound, and a limit of 0 returns an empty
        // list.
        command.Parameters.AddWithValue("$limit", limit);
        var details = new List<EsiTypeDetail>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            details.Add(new EsiTypeDetail(reader.GetInt32(0), reader.GetString(1), reader.GetInt32(2)));
        }

        return details;
    }

    /// <summary>
    /// On a miss, detail holds the requested system id with an empty name and security status 0.
    /// </summary>
    public bool TryGetSystemDetail(int systemId, out EsiSystemDetail detail)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            select name, security_status from esi_system_details where system_id = $system_id;
            """;
        command.Parameters.AddWithValue("$system_id", systemId);
        using var reader = command.ExecuteReader();
        if (reader.Read())
        {
            detail = new EsiSystemDetail(systemId, reader.GetString(0), reader.GetDouble(1));
            return true;
        }

        detail = new EsiSystemDetail(systemId, "", 0);
        return false;
    }

    public void StoreSystemDetail(EsiSystemDetail detail)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            insert into esi_system_details(system_id, name, security_status, fetched_utc)
            values ($system_id, $name, $security_status, $fetched_utc)
            on conflict(system_id) do update set
                name = excluded.name,
                security_status = excluded.security_status,
                fetched_utc = excluded.fetched_utc;
            """;
        command.Parameters.AddWithValue("$system_id", detail.SystemId);
        command.Parameters.AddWithValue("$name", detail.Name);
        command.Parameters.AddWithValue("$security_status", detail.SecurityStatus);
        command.Parameters.AddWithValue("$fetched_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// On a miss, detail holds the requested group id with an empty name and category id 0.
    /// </summary>
    public bool TryGetGroupDetail(int groupId, out EsiGroupDetail detail)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            select name, category_id from esi_group_details where group_id = $group_id;
            """;
        command.Parameters.AddWithValue("$group_id", groupId);
        using var reader = command.ExecuteReader();
        if (reader.Read())
        {
            detail = new EsiGroupDetail(groupId, reader.GetString(0), reader.GetInt32(1));
            return true;
        }

        detail = new EsiGroupDetail(groupId, "", 0);
        return false;
    }

    public void StoreGroupDetail(EsiGroupDetail detail)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            insert into esi_group_details(group_id, name, category_id, fetched_utc)
            values ($group_id, $name, $category_id, $fetched_utc)
            on conflict(group_id) do update set
                name = excluded.name,
                category_id = excluded.category_id,
                fetched_utc = excluded.fetched_utc;
            """;
        command.Parameters.AddWithValue("$group_id", detail.GroupId);
        command.Parameters.AddWithValue("$name", detail.Name);
        command.Parameters.AddWithValue("$category_id", detail.CategoryId);
        command.Parameters.AddWithValue("$fetched_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The pair is directional: the origin/destination order must match the order used in
    /// StoreRouteJumps.
    /// </summary>
    public bool TryGetRouteJumps(int originSystemId, int destinationSystemId, out int jumps)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            select jumps
            from esi_route_jumps
            where origin_system_id = $origin_system_id
              and destination_system_id = $destination_system_id;
            """;
        command.Parameters.AddWithValue("$origin_system_id", originSystemId);
        command.Parameters.AddWithValue("$destination_system_id", destinationSystemId);
        // ExecuteScalar gives null when no row matches, which falls through both type checks to
        // the miss result.
        var scalar = command.ExecuteScalar();
        // SQLite hands integers back as 64-bit values, so this branch is the one a stored row
        // normally takes; the value is narrowed to int.
        if (scalar is long value)
        {
            jumps = (int)value;
            return true;
        }
        if (scalar is int intValue)
        {
            jumps = intValue;
            return true;
        }

        // -1 marks a miss, distinct from any real jump count, including 0.
        jumps = -1;
        return false;
    }

    public void StoreRouteJumps(int originSystemId, int destinationSystemId, int jumps)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            insert into esi_route_jumps(origin_system_id, destination_system_id, jumps, fetched_utc)
            values ($origin_system_id, $destination_system_id, $jumps, $fetched_utc)
            on conflict(origin_system_id, destination_system_id) do update set
                jumps = excluded.jumps,
                fetched_utc = excluded.fetched_utc;
            """;
        command.Parameters.AddWithValue("$origin_system_id", originSystemId);
        command.Parameters.AddWithValue("$destination_system_id", destinationSystemId);
        command.Parameters.AddWithValue("$jumps", jumps);
        command.Parameters.AddWithValue("$fetched_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads one page row by key; TryGetFreshPage and TryGetStalePage both go through here and
    /// differ only in which outputs they use.
    /// </summary>
    private bool TryGetPage(
        string cacheKey,
        out string body,
        out int pages,
        out string etag,
        out DateTimeOffset expiresUtc)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            select body, pages, etag, expires_utc from esi_cache where cache_key = $cache_key;
            """;
        command.Parameters.AddWithValue("$cache_key", cacheKey);
        using var reader = command.ExecuteReader();
        if (reader.Read())
        {
            body = reader.GetString(0);
            pages = reader.GetInt32(1);
            // etag is the only nullable page column, so a null is turned into "" here.
            etag = reader.IsDBNull(2) ? "" : reader.GetString(2);
            // Parsing the stored text with AssumeUniversal keeps it as UTC even if the Z suffix
            // were missing; text that fails to parse becomes MinValue, which makes the row stale.
            expiresUtc = DateTimeOffset.TryParse(
                reader.GetString(3),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var parsed)
                    ? parsed.ToUniversalTime()
                    : DateTimeOffset.MinValue;
            return true;
        }

        body = "";
        // The miss result reports one page rather than zero.
        pages = 1;
        etag = "";
        expiresUtc = DateTimeOffset.MinValue;
        return false;
    }

    /// <summary>
    /// Returns an opened connection that the caller owns and must dispose; every caller does so
    /// with using.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection($"Data Source={_databasePath}");
        connection.Open();
        return connection;
    }

    private void Initialize()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Every table keys on the lookup id, or on the origin/destination pair for routes, which
        // is what the on conflict clauses of the store methods target.
        command.CommandText =
            """
            create table if not exists esi_cache (
                cache_key text primary key,
                body text not null,
                pages integer not null,
                expires_utc text not null,
                etag text,
                fetched_utc text not null
            );

            create table if not exists esi_names (
                id integer primary key,
                category text not null,
                name text not null,
                fetched_utc text not null
            );

            create table if not exists esi_type_details (
                type_id integer primary key,
                name text not null,
                group_id integer not null,
                fetched_utc text not null
            );

            create table if not exists esi_system_details (
                system_id integer primary key,
                name text not null,
                security_status real not null,
                fetched_utc text not null
            );

            create table if not exists esi_group_details (
                group_id integer primary key,
                name text not null,
                category_id integer not null,
                fetched_utc text not null
            );

            create table if not exists esi_route_jumps (
                origin_system_id integer not null,
                destination_system_id integer not null,
                jumps integer not null,
                fetched_utc text not null,
                primary key(origin_system_id, destination_system_id)
            );
            """;
        command.ExecuteNonQuery();
    }
}

/// <summary>
/// A resolved id with the category ESI gives it, such as "station" or "inventory_type".
/// </summary>
sealed record EsiName(string Category, long Id, string Name);

/// <summary>
/// Cached type row; GroupId links to EsiGroupDetail.GroupId.
/// </summary>
sealed record EsiTypeDetail(int TypeId, string Name, int GroupId);

/// <summary>
/// Cached system row; SecurityStatus is stored in a real column and read back with GetDouble.
/// </summary>
sealed record EsiSystemDetail(int SystemId, string Name, double SecurityStatus);

/// <summary>
/// Cached group row; CategoryId is stored as given and not checked against any other table.
/// </summary>
sealed record EsiGroupDetail(int GroupId, string Name, int CategoryId);
