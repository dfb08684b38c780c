/*
 * Keeps one laboratory's offline data in an encrypted SQLite file: patients, doctors, branches,
 * catalog tests, orders, sync cursors, an outbox of pending uploads and a signed license seal.
 * Open finds or creates the per-laboratory folder, fetches the password from LocalDbKeyStore,
 * opens the connection and runs Migrate before handing back an instance. Every later method issues
 * its own commands on that one shared connection; the patient and doctor link methods wrap their
 * multi-step work in a transaction. Rows that came only from the server are stored under
 * placeholder local ids such as "srv-42" or "ord-7", which the link and upsert methods later merge
 * or delete.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Valnoro.Data;

/// <summary>
/// Owns a single open connection for its lifetime; dispose it to close the file.
/// </summary>
public sealed class LocalDatabase : IDisposable
{
    /// <summary>
    /// Opened once in OpenConnection and shared by every command this class creates, including the
    /// transactions in the link and upsert methods.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Used only to look up the key for the license seal signature, so a seal written under one
    /// laboratory's password fails the check under another's.
    /// </summary>
    private readonly int _laboratoryId;

    /// <summary>
    /// Private so the only way to get an instance is through Open, which guarantees the connection
    /// is open and the schema exists.
    /// </summary>
    private LocalDatabase(SqliteConnection connection, int laboratoryId)
    {
        _connection = connection;
        _laboratoryId = laboratoryId;
    }

    /// <summary>
    /// Returns a ready instance or throws; a file that SQLite rejects as not a database is set
    /// aside once and replaced by a new empty one.
    /// </summary>
    public static LocalDatabase Open(int laboratoryId)
    {
        // The SQLitePCL provider must be initialised before the first connection is created; later
        // calls are harmless.
        SQLitePCL.Batteries_V2.Init();
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valnoro", "labs", laboratoryId.ToString());
        // CreateDirectory does nothing when the folder already exists, so this is safe on every
        // open.
        Directory.CreateDirectory(folder);
        var password = LocalDbKeyStore.GetOrCreatePassword(laboratoryId);
        // The file name is resolved by LocalDatabaseFiles, so the active database can be a
        // different file from the one used on an earlier run.
        var dbPath = LocalDatabaseFiles.ResolvePath(folder);

        try
        {
            // A wrong password or a file that is not SQLite surfaces as SQLITE_NOTADB from the
            // open in OpenConnection, which is what the filter below catches.
            return OpenConnection(dbPath, password, laboratoryId);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_NOTADB)
        {
            // The unreadable file is passed to TryArchiveIncompatibleDatabase, a new path is
            // created and recorded with SetActivePath, and the retry opens that path; a second
            // failure here is not caught.
            LocalDatabaseFiles.TryArchiveIncompatibleDatabase(dbPath);
            var freshPath = LocalDatabaseFiles.CreateFreshPath(folder);
            LocalDatabaseFiles.SetActivePath(folder, Path.GetFileName(freshPath));
            return OpenConnection(freshPath, password, laboratoryId);
        }
    }

    /// <summary>
    /// Builds the connection string with the password so Microsoft.Data.Sqlite keys the connection
    /// before use, then opens it, sets the journal mode and migrates.
    /// </summary>
    private static LocalDatabase OpenConnection(string dbPath, string password, int laboratoryId)
    {
        var db = new LocalDatabase(new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Password = password,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ConnectionString), laboratoryId);
        try
        {
            db._connection.Open();
            using (var pragma = db._connection.CreateCommand())
            {
                // DELETE journal mode removes the rollback journal after each transaction instead
                // of keeping a write-ahead log file beside the database.
                pragma.CommandText = "PRAGMA journal_mode=DELETE;";
                pragma.ExecuteNonQuery();
            }
            db.Migrate();
            return db;
        }
        catch
        {
            db._connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs on every open. Every statement is CREATE ... IF NOT EXISTS, so an existing file is left
    /// as it is; a column added to a table here does not reach a table that already exists.
    /// </summary>
    private void Migrate()
    {
        Execute("""
        CREATE TABLE IF NOT EXISTS sync_cursors (
          table_name TEXT NOT NULL PRIMARY KEY,
          cursor_value TEXT NOT NULL DEFAULT '0'
        );
        CREATE TABLE IF NOT EXISTS patients (
          local_id TEXT NOT NULL PRIMARY KEY,
          server_id INTEGER NULL UNIQUE,
          mr_id TEXT NOT NULL DEFAULT '',
          full_name TEXT NOT NULL,
          gender TEXT NOT NULL DEFAULT '',
          date_of_birth TEXT NULL,
          city TEXT NULL,
          updated_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS catalog_tests (
          id INTEGER NOT NULL PRIMARY KEY,
          code TEXT NOT NULL,
          name TEXT NOT NULL,
          price_paisa INTEGER NOT NULL,
          category_name TEXT NOT NULL DEFAULT '',
          status TEXT NOT NULL DEFAULT 'active'
        );
        CREATE TABLE IF NOT EXISTS branches (
          id INTEGER NOT NULL PRIMARY KEY,
          code TEXT NOT NULL,
          name TEXT NOT NULL,
          status TEXT NOT NULL DEFAULT 'active'
        );
        CREATE TABLE IF NOT EXISTS orders_local (
          local_id TEXT NOT NULL PRIMARY KEY,
          server_id INTEGER NULL,
          order_number TEXT NOT NULL DEFAULT '',
          patient_local_id TEXT NOT NULL,
          branch_id INTEGER NOT NULL,
          status TEXT NOT NULL DEFAULT 'draft',
          payload_json TEXT NOT NULL DEFAULT '{}',
          updated_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS outbox (
          mutation_id TEXT NOT NULL PRIMARY KEY,
          entity_type TEXT NOT NULL,
          payload_json TEXT NOT NULL,
          status TEXT NOT NULL DEFAULT 'pending',
          created_at TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_patients_server ON patients(server_id);
        CREATE INDEX IF NOT EXISTS ix_patients_name ON patients(full_name);
        CREATE TABLE IF NOT EXISTS doctors (
          local_id TEXT NOT NULL PRIMARY KEY,
          server_id INTEGER NULL UNIQUE,
          full_name TEXT NOT NULL,
          status TEXT NOT NULL DEFAULT 'active',
          updated_at TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_doctors_server ON doctors(server_id);
        CREATE INDEX IF NOT EXISTS ix_doctors_name ON doctors(full_name);
        CREATE TABLE IF NOT EXISTS license_seal (
          id INTEGER NOT NULL PRIMARY KEY CHECK (id = 1),
          payload_blob BLOB NOT NULL,
          signature_hex TEXT NOT NULL,
          sealed_server_time TEXT NOT NULL
        );
        """);
    }

    /// <summary>
    /// Returns the stored cursor for a table, or "0" when there is no row or the stored value is
    /// empty, matching the column default.
    /// </summary>
    public string GetCursor(string table)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT cursor_value FROM sync_cursors WHERE table_name = $t";
        cmd.Parameters.AddWithValue("$t", table);
        return cmd.ExecuteScalar() as string is { Length: > 0 } c ? c : "0";
    }

    /// <summary>
    /// Insert-or-replace keyed on table_name, so each table has at most one cursor and the last
    /// write wins.
    /// </summary>
    public void SetCursor(string table, string cursor)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
INSERT INTO sync_cursors(table_name, cursor_value) VALUES ($t, $c)
ON CONFLICT(table_name) DO UPDATE SET cursor_value = excluded.cursor_value
""";
        cmd.Parameters.AddWithValue("$t", table);
        cmd.Parameters.AddWithValue("$c", cursor);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A positive serverId goes through the server path, where localId is only a preference. A
    /// null, zero or negative serverId writes a local-only row with server_id NULL, which also
    /// clears any server id the row already had.
    /// </summary>
    public void UpsertPatient(string localId, int? serverId, string mrId, string fullName,
        string gender, string? dob, string? city)
    {
        if (serverId is > 0)
        {
            UpsertPatientFromServer(serverId.Value, localId, mrId, fullName, gender, dob, city);
            return;
        }

        WritePatientRow(localId, null, mrId, fullName, gender, dob, city);
    }

    /// <summary>One row per server patient id.</summary>
    public void UpsertPatientFromServer(int serverId, string? preferredLocalId, string mrId,
        string fullName, string gender, string? dob, string? city)
    {
        // Local id resolution order: the row already holding this server id wins, then the
        // caller's id, then a placeholder. For server id 42 with no existing row and no preferred
        // id the result is "srv-42". The lookup runs before the transaction starts.
        var localId = ResolvePatientLocalId(serverId)
            ?? preferredLocalId
            ?? $"srv-{serverId}";

        // The two deletes and the write commit together, so a failure leaves neither a missing nor
        // a duplicated patient.
        using var tx = _connection.BeginTransaction();

        using (var dedup = _connection.CreateCommand())
        {
            dedup.Transaction = tx;
            // server_id is UNIQUE, so any other row already holding this server id is removed
            // first; without it the write below would fail on the constraint.
            dedup.CommandText = """
DELETE FROM patients
WHERE server_id = $sid AND local_id != $lid
""";
            dedup.Parameters.AddWithValue("$sid", serverId);
            dedup.Parameters.AddWithValue("$lid", localId);
            dedup.ExecuteNonQuery();
        }

        // When the patient ends up under a real local id, a leftover placeholder row for the same
        // server id is deleted. The check skips the delete when the chosen id is the placeholder
        // itself.
        if (localId != $"srv-{serverId}")
        {
            using var ghost = _connection.CreateCommand();
            ghost.Transaction = tx;
            ghost.CommandText = "DELETE FROM patients WHERE local_id = $ghost";
            ghost.Parameters.AddWithValue("$ghost", $"srv-{serverId}");
            ghost.ExecuteNonQuery();
        }

        WritePatientRow(localId, serverId, mrId, fullName, gender, dob, city, tx);
        tx.Commit();
    }

    /// <summary>
    /// Shared upsert used by both patient paths; when tx is given the command joins it, otherwise
    /// it runs on its own.
    /// </summary>
    private void WritePatientRow(string localId, int? serverId, string mrId, string fullName,
        string gender, string? dob, string? city, SqliteTransaction? tx = null)
    {
        // Round-trip "o" format in UTC gives fixed-width ISO 8601 text, so updated_at values sort
        // correctly as strings.
        var ts = DateTime.UtcNow.ToString("o");
        using var cmd = _connection.CreateCommand();
        if (tx is not null)
            cmd.Transaction = tx;

        // On a local_id conflict every column is overwritten, including server_id, so the caller's
        // values replace the stored row completely.
        cmd.CommandText = """
INSERT INTO patients(local_id, server_id, mr_id, full_name, gender, date_of_birth, city, updated_at)
VALUES ($lid, $sid, $mr, $name, $gender, $dob, $city, $ts)
ON CONFLICT(local_id) DO UPDATE SET
  server_id = excluded.server_id,
  mr_id = excluded.mr_id,
  full_name = excluded.full_name,
  gender = excluded.gender,
  date_of_birth = excluded.date_of_birth,
  city = excluded.city,
  updated_at = excluded.updated_at
""";
        cmd.Parameters.AddWithValue("$lid", localId);
        cmd.Parameters.AddWithValue("$sid", serverId.HasValue ? serverId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("$mr", mrId);
        cmd.Parameters.AddWithValue("$name", fullName);
        cmd.Parameters.AddWithValue("$gender", gender);
        cmd.Parameters.AddWithValue("$dob", (object?)dob ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$city", (object?)city ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ts", ts);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// An empty or whitespace-only query matches everything; otherwise it matches substrings of the
    /// name or MR id using SQLite LIKE, which ignores case for ASCII letters. At most 80 rows,
    /// sorted by name.
    /// </summary>
    public List<PatientRow> SearchPatients(string query)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
SELECT local_id, server_id, mr_id, full_name, gender, date_of_birth, city
FROM patients
WHERE $q = '' OR full_name LIKE '%' || $q || '%' OR mr_id LIKE '%' || $q || '%'
ORDER BY full_name LIMIT 80
""";
        cmd.Parameters.AddWithValue("$q", query.Trim());
        using var r = cmd.ExecuteReader();
        var list = new List<PatientRow>();
        while (r.Read())
        {
            list.Add(new PatientRow(
                r.GetString(0),
                r.IsDBNull(1) ? null : r.GetInt32(1),
                r.GetString(2),
                r.GetString(3),
                r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.IsDBNull(6) ? null : r.GetString(6)));
        }
        return list;
    }

    /// <summary>
    /// The id is the catalog key itself, so repeated syncs of the same test overwrite it in place;
    /// the price is stored as an integer.
    /// </summary>
    public void UpsertCatalogTest(int id, string code, string name, int pricePaisa,
        string category, string status)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
INSERT INTO catalog_tests(id, code, name, price_paisa, category_name, status)
VALUES ($id, $code, $name, $price, $cat, $status)
ON CONFLICT(id) DO UPDATE SET
  code = excluded.code,
  name = excluded.name,
  price_paisa = excluded.price_paisa,
  category_name = excluded.category_name,
  status = excluded.status
""";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$code", code);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$price", pricePaisa);
        cmd.Parameters.AddWithValue("$cat", category);
        cmd.Parameters.AddWithValue("$status", status);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only rows whose status is exactly 'active' are returned, sorted by name.
    /// </summary>
    public List<CatalogTestRow> ListActiveTests()
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT id, code, name, price_paisa, category_name FROM catalog_tests WHERE status = 'active' ORDER BY name";
        using var r = cmd.ExecuteReader();
        var list = new List<CatalogTestRow>();
        while (r.Read())
            list.Add(new CatalogTestRow(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetString(4)));
        return list;
    }

    /// <summary>
    /// Same overwrite-by-id rule as catalog tests; inactive branches stay stored but are filtered
    /// out of ListActiveBranches.
    /// </summary>
    public void UpsertBranch(int id, string code, string name, string status)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
INSERT INTO branches(id, code, name, status) VALUES ($id, $code, $name, $status)
ON CONFLICT(id) DO UPDATE SET code = excluded.code, name = excluded.name, status = excluded.status
""";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$code", code);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$status", status);
        cmd.ExecuteNonQuery();
    }

    public List<BranchRow> ListActiveBranches()
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT id, code, name FROM branches WHERE status = 'active' ORDER BY name";
        using var r = cmd.ExecuteReader();
        var list = new List<BranchRow>();
        while (r.Read())
            list.Add(new BranchRow(r.GetInt32(0), r.GetString(1), r.GetString(2)));
        return list;
    }

    /// <summary>
    /// Returns null when there is no row, the column is NULL or the value is zero or below. SQLite
    /// integers usually come back as long, so both int and long are accepted.
    /// </summary>
    public int? GetPatientServerId(string localPatientId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT server_id FROM patients WHERE local_id = $lid LIMIT 1";
        cmd.Parameters.AddWithValue("$lid", localPatientId);
        var o = cmd.ExecuteScalar();
        if (o is int i && i > 0) return i;
        if (o is long l && l > 0) return (int)l;
        return null;
    }

    /// <summary>
    /// Unlike patients, a null serverId keeps the stored server_id through COALESCE, so a local
    /// edit does not unlink a doctor. A new server id that another row already holds fails the
    /// UNIQUE constraint.
    /// </summary>
    public void UpsertDoctor(string localId, int? serverId, string fullName, string status)
    {
        var ts = DateTime.UtcNow.ToString("o");
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
INSERT INTO doctors(local_id, server_id, full_name, status, updated_at)
VALUES ($lid, $sid, $name, $status, $ts)
ON CONFLICT(local_id) DO UPDATE SET
  server_id = COALESCE(excluded.server_id, doctors.server_id),
  full_name = excluded.full_name,
  status = excluded.status,
  updated_at = excluded.updated_at
""";
        cmd.Parameters.AddWithValue("$lid", localId);
        cmd.Parameters.AddWithValue("$sid", serverId.HasValue ? serverId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("$name", fullName);
        cmd.Parameters.AddWithValue("$status", status);
        cmd.Parameters.AddWithValue("$ts", ts);
        cmd.ExecuteNonQuery();
    }

    public void UpsertDoctorFromServer(int serverId, string fullName, string status)
    {
        // A row already holding this server id is kept, as for patients. Server-only doctors live
        // under a placeholder local id. For example, server id 15 becomes "srv-15".
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT local_id FROM doctors WHERE server_id = $sid LIMIT 1";
        cmd.Parameters.AddWithValue("$sid", serverId);
        // A null lookup result falls back to the placeholder id, so a second sync for the same
        // server id updates the same row.
        UpsertDoctor(cmd.ExecuteScalar() as string ?? $"srv-{serverId}", serverId, fullName, status);
    }

    /// <summary>
    /// Moves a server id onto a local doctor row in one transaction: clear the id from other rows,
    /// set it on this row, then drop the placeholder row.
    /// </summary>
    public void LinkDoctorServerId(string localId, int serverId)
    {
        using var tx = _connection.BeginTransaction();
        using (var cmd = _connection.CreateCommand())
        {
            cmd.Transaction = tx;
            // Runs before the update because server_id is UNIQUE; setting the id first would fail
            // while another row still held it.
            cmd.CommandText = "DELETE FROM doctors WHERE server_id = $sid AND local_id != $lid";
            cmd.Parameters.AddWithValue("$sid", serverId);
            cmd.Parameters.AddWithValue("$lid", localId);
            cmd.ExecuteNonQuery();
        }

        using (var cmd = _connection.CreateCommand())
        {
            cmd.Transaction = tx;
            // If no row has this local id the update changes nothing, but both deletes still run.
            cmd.CommandText = "UPDATE doctors SET server_id = $sid, updated_at = $ts WHERE local_id = $lid";
            cmd.Parameters.AddWithValue("$sid", serverId);
            cmd.Parameters.AddWithValue("$lid", localId);
            cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        using (var cmd = _connection.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM doctors WHERE local_id = $ghost";
            cmd.Parameters.AddWithValue("$ghost", $"srv-{serverId}");
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Same rules as GetPatientServerId: no row, NULL or a non-positive value gives null.
    /// </summary>
    public int? GetDoctorServerId(string localDoctorId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT server_id FROM doctors WHERE local_id = $lid LIMIT 1";
        cmd.Parameters.AddWithValue("$lid", localDoctorId);
        var o = cmd.ExecuteScalar();
        if (o is int i && i > 0) return i;
        if (o is long l && l > 0) return (int)l;
        return null;
    }

    /// <summary>
    /// Only active doctors; an empty or whitespace query returns all of them, up to 200, sorted by
    /// name.
    /// </summary>
    public List<DoctorRow> ListDoctors(string query)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
SELECT local_id, server_id, full_name
FROM doctors
WHERE status = 'active'
  AND ($q = '' OR full_name LIKE '%' || $q || '%')
ORDER BY full_name
LIMIT 200
""";
        cmd.Parameters.AddWithValue("$q", query.Trim());
        using var r = cmd.ExecuteReader();
        var list = new List<DoctorRow>();
        while (r.Read())
        {
            list.Add(new DoctorRow(
                r.GetString(0),
                r.IsDBNull(1) ? null : r.GetInt32(1),
                r.GetString(2)));
        }
        return list;
    }

    /// <summary>
    /// Persists the signed offline license payload (encrypted by caller).
    /// Seal is monotonic — the stored server_time can only move forward.
    /// </summary>
    public void SaveLicenseSeal(byte[] protectedPayload, DateTime sealedServerTimeUtc)
    {
        // Reads the current seal time so an older seal cannot overwrite a newer one; if nothing is
        // stored or the stored text fails to parse, the write goes ahead.
        using (var existing = _connection.CreateCommand())
        {
            existing.CommandText = "SELECT sealed_server_time FROM license_seal WHERE id = 1";
            if (existing.ExecuteScalar() is string prevRaw
                && DateTime.TryParse(prevRaw, null, DateTimeStyles.RoundtripKind, out var prevUtc)
                && sealedServerTimeUtc < prevUtc)
            {
                // Nothing is written and no error is raised. A seal with exactly the stored time
                // is not older and does overwrite.
                return; // refuse clock rollback
            }
        }

        // The signature covers only the payload bytes, not the seal time.
        var signature = ComputeSealSignature(protectedPayload);
        using var cmd = _connection.CreateCommand();
        // id is fixed to 1 and the table's CHECK allows no other value, so there is at most one
        // seal and each save replaces it.
        cmd.CommandText = """
INSERT INTO license_seal(id, payload_blob, signature_hex, sealed_server_time)
VALUES (1, $blob, $sig, $ts)
ON CONFLICT(id) DO UPDATE SET
  payload_blob = excluded.payload_blob,
  signature_hex = excluded.signature_hex,
  sealed_server_time = excluded.sealed_server_time
""";
        cmd.Parameters.AddWithValue("$blob", protectedPayload);
        cmd.Parameters.AddWithValue("$sig", signature);
        // Stored in round-trip format so TryLoadLicenseSeal and the check above parse it back with
        // RoundtripKind.
        cmd.Parameters.AddWithValue("$ts", sealedServerTimeUtc.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when no seal is stored or the seal is too old for the given minimum; throws
    /// when the stored signature does not match the payload; otherwise returns the payload as
    /// stored.
    /// </summary>
    public byte[]? TryLoadLicenseSeal(DateTime minServerTimeUtc)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT payload_blob, signature_hex, sealed_server_time FROM license_seal WHERE id = 1";
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;

        var payload = (byte[])r.GetValue(0);
        var signature = r.GetString(1);
        // Parse throws on unreadable text instead of treating the seal as missing.
        var sealedAt = DateTime.Parse(r.GetString(2), null, DateTimeStyles.RoundtripKind);

        // A seal dated more than ten years before minServerTimeUtc is ignored, not rejected. With
        // a minimum in year N, a seal from year N−11 returns null, while one from N−9 goes on to
        // the signature check. The years are added to the seal's time, so DateTime.MinValue (no
        // minimum) stays in range.
        if (sealedAt.AddYears(10) < minServerTimeUtc) return null;
        // Convert.ToHexString yields uppercase hex, so an ordinal comparison matches a signature
        // written by SaveLicenseSeal exactly.
        if (!string.Equals(signature, ComputeSealSignature(payload), StringComparison.Ordinal))
            throw new InvalidOperationException("Local license seal was modified. Sign in online to restore.");

        return payload;
    }

    /// <summary>
    /// HMAC-SHA256 keyed with the laboratory's database password plus a fixed suffix, returned as
    /// 64 hex characters.
    /// </summary>
    private string ComputeSealSignature(byte[] payload)
    {
        var key = Encoding.UTF8.GetBytes(LocalDbKeyStore.GetOrCreatePassword(_laboratoryId) + "|license-seal");
        using var mac = new HMACSHA256(key);
        return Convert.ToHexString(mac.ComputeHash(payload));
    }

    /// <summary>
    /// Inserts a local order with no server id. On a local_id conflict only the number, status,
    /// payload and timestamp change; the patient, branch and server id keep their first values.
    /// </summary>
    public void EnqueueLocalOrder(string localId, string orderNumber, string patientLocalId,
        int branchId, string status, string payloadJson)
    {
        var ts = DateTime.UtcNow.ToString("o");
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
INSERT INTO orders_local(local_id, server_id, order_number, patient_local_id, branch_id, status, payload_json, updated_at)
VALUES ($lid, NULL, $num, $pat, $branch, $status, $payload, $ts)
ON CONFLICT(local_id) DO UPDATE SET
  order_number = excluded.order_number,
  status = excluded.status,
  payload_json = excluded.payload_json,
  updated_at = excluded.updated_at
""";
        cmd.Parameters.AddWithValue("$lid", localId);
        cmd.Parameters.AddWithValue("$num", orderNumber);
        cmd.Parameters.AddWithValue("$pat", patientLocalId);
        cmd.Parameters.AddWithValue("$branch", branchId);
        cmd.Parameters.AddWithValue("$status", status);
        cmd.Parameters.AddWithValue("$payload", payloadJson);
        cmd.Parameters.AddWithValue("$ts", ts);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only pending rows are visible; once a mutation is marked sent this returns null.
    /// </summary>
    public string? GetOutboxPayload(string mutationId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT payload_json FROM outbox WHERE mutation_id = $id AND status = 'pending'";
        cmd.Parameters.AddWithValue("$id", mutationId);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Also limited to pending rows, so editing a sent mutation silently changes nothing.
    /// </summary>
    public void UpdateOutboxPayload(string mutationId, string payloadJson)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "UPDATE outbox SET payload_json = $p WHERE mutation_id = $id AND status = 'pending'";
        cmd.Parameters.AddWithValue("$p", payloadJson);
        cmd.Parameters.AddWithValue("$id", mutationId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Plain insert: reusing a mutation id fails the primary key constraint rather than replacing
    /// the earlier entry.
    /// </summary>
    public void EnqueueOutbox(string mutationId, string entityType, string payloadJson)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
INSERT INTO outbox(mutation_id, entity_type, payload_json, status, created_at)
VALUES ($id, $type, $payload, 'pending', $ts)
""";
        cmd.Parameters.AddWithValue("$id", mutationId);
        cmd.Parameters.AddWithValue("$type", entityType);
        cmd.Parameters.AddWithValue("$payload", payloadJson);
        cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// created_at holds fixed-width UTC "o" text, so ordering by it as a string gives oldest-first
    /// upload order.
    /// </summary>
    public List<OutboxRow> PendingOutbox()
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT mutation_id, entity_type, payload_json FROM outbox WHERE status = 'pending' ORDER BY created_at";
        using var r = cmd.ExecuteReader();
        var list = new List<OutboxRow>();
        while (r.Read())
            list.Add(new OutboxRow(r.GetString(0), r.GetString(1), r.GetString(2)));
        return list;
    }

    /// <summary>
    /// Sets 'sent' whatever the current status is; an unknown id changes nothing.
    /// </summary>
    public void MarkOutboxDone(string mutationId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "UPDATE outbox SET status = 'sent' WHERE mutation_id = $id";
        cmd.Parameters.AddWithValue("$id", mutationId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// COUNT returns a 64-bit integer, which Convert.ToInt32 narrows.
    /// </summary>
    public int PendingOutboxCount()
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM outbox WHERE status = 'pending'";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Returns null when no patient holds this server id.
    /// </summary>
    public string? ResolvePatientLocalId(int serverPatientId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT local_id FROM patients WHERE server_id = $id LIMIT 1";
        cmd.Parameters.AddWithValue("$id", serverPatientId);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Patient counterpart of LinkDoctorServerId that also stores the MR id; the same
    /// delete-then-update order is needed because server_id is UNIQUE.
    /// </summary>
    public void LinkPatientServerId(string localId, int serverId, string mrId)
    {
        using var tx = _connection.BeginTransaction();
        using var clear = _connection.CreateCommand();
        clear.Transaction = tx;
        clear.CommandText = """
DELETE FROM patients
WHERE server_id = $sid AND local_id != $lid
""";
        clear.Parameters.AddWithValue("$sid", serverId);
        clear.Parameters.AddWithValue("$lid", localId);
        clear.ExecuteNonQuery();

        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE patients SET server_id = $sid, mr_id = $mr, updated_at = $ts WHERE local_id = $lid";
        cmd.Parameters.AddWithValue("$sid", serverId);
        cmd.Parameters.AddWithValue("$mr", mrId);
        cmd.Parameters.AddWithValue("$lid", localId);
        cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();

        using var ghost = _connection.CreateCommand();
        ghost.Transaction = tx;
        ghost.CommandText = "DELETE FROM patients WHERE local_id = $ghost";
        ghost.Parameters.AddWithValue("$ghost", $"srv-{serverId}");
        // Removes the placeholder row that UpsertPatientFromServer or UpsertSyncedOrder may have
        // left for this server id.
        ghost.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// Server orders live under "ord-" plus the server id, for example server id 7 becomes "ord-7",
    /// so re-syncing the same order updates one row.
    /// </summary>
    public void UpsertSyncedOrder(int serverId, string orderNumber, int patientId, int branchId,
        string status, string patientName, string orderedAt, string payloadJson)
    {
        var localId = $"ord-{serverId}";
        var ts = DateTime.UtcNow.ToString("o");
        using var cmd = _connection.CreateCommand();
        // patient_local_id is not in the update list, so an existing order keeps the patient it
        // was first stored with.
        cmd.CommandText = """
INSERT INTO orders_local(local_id, server_id, order_number, patient_local_id, branch_id, status, payload_json, updated_at)
VALUES ($lid, $sid, $num, $pat, $branch, $status, $payload, $ts)
ON CONFLICT(local_id) DO UPDATE SET
  server_id = excluded.server_id,
  order_number = excluded.order_number,
  branch_id = excluded.branch_id,
  status = excluded.status,
  payload_json = excluded.payload_json,
  updated_at = excluded.updated_at
""";
        cmd.Parameters.AddWithValue("$lid", localId);
        cmd.Parameters.AddWithValue("$sid", serverId);
        cmd.Parameters.AddWithValue("$num", orderNumber);
        // Falls back to the same "srv-" placeholder that UpsertPatientFromServer uses, so the
        // order joins to the patient once that patient is synced under the placeholder.
        cmd.Parameters.AddWithValue("$pat", ResolvePatientLocalId(patientId) ?? $"srv-{patientId}");
        cmd.Parameters.AddWithValue("$branch", branchId);
        cmd.Parameters.AddWithValue("$status", status);
        cmd.Parameters.AddWithValue("$payload", payloadJson);
        cmd.Parameters.AddWithValue("$ts", ts);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only orders that have a server id, newest update first, up to the given limit.
    /// </summary>
    public List<SyncedOrderRow> ListSyncedOrders(int limit = 100)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
SELECT o.server_id, o.order_number, o.status, o.patient_local_id, o.branch_id, o.payload_json, o.updated_at,
       p.full_name, p.mr_id
FROM orders_local o
LEFT JOIN patients p ON p.local_id = o.patient_local_id
WHERE o.server_id IS NOT NULL
ORDER BY o.updated_at DESC
LIMIT $lim
""";
        cmd.Parameters.AddWithValue("$lim", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<SyncedOrderRow>();
        while (r.Read())
        {
            list.Add(new SyncedOrderRow(
                r.GetInt32(0),
                r.GetString(1),
                r.GetString(2),
                r.IsDBNull(7) ? "" : r.GetString(7),
                r.IsDBNull(8) ? "" : r.GetString(8),
                r.GetString(5)));
        }
        return list;
    }

    /// <summary>
    /// Deletes sent outbox rows created more than three days ago, then rebuilds the file with
    /// VACUUM. Pending rows are never removed here.
    /// </summary>
    public void CompactStorage()
    {
        using (var prune = _connection.CreateCommand())
        {
            prune.CommandText = """
DELETE FROM outbox
WHERE status = 'sent'
  AND datetime(created_at) < datetime('now', '-3 days');
""";
            prune.ExecuteNonQuery();
        }

        using (var vac = _connection.CreateCommand())
        {
            // VACUUM cannot run inside a transaction, so this must not be called while one of the
            // link transactions is open.
            vac.CommandText = "VACUUM;";
            vac.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Patient and order counts include every row, placeholders included; tests count only active
    /// rows; uploads count only pending ones.
    /// </summary>
    public (int Patients, int Tests, int Orders, int PendingUploads) Counts()
    {
        int Scalar(string sql)
        {
            using var c = _connection.CreateCommand();
            c.CommandText = sql;
            return Convert.ToInt32(c.ExecuteScalar());
        }
        return (Scalar("SELECT COUNT(*) FROM patients"),
                Scalar("SELECT COUNT(*) FROM catalog_tests WHERE status = 'active'"),
                Scalar("SELECT COUNT(*) FROM orders_local"),
                Scalar("SELECT COUNT(*) FROM outbox WHERE status = 'pending'"));
    }

    /// <summary>
    /// A single command text may hold several statements, which is how Migrate creates the whole
    /// schema in one call.
    /// </summary>
    private void Execute(string sql)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Closes the shared connection; the instance cannot be used afterwards.
    /// </summary>
    public void Dispose() => _connection.Dispose();
}
