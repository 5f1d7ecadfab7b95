/*
 * Keeps the signed-in account, its login token and its current licence for this PC, backed by the
 * database and a token file on disk. Signing in or registering inserts a login_sessions row,
 * writes its token to the file, then reads the licence on the same connection. RefreshLicenseAsync
 * later reuses the in-memory token or that file to restore the user without a password. Each call
 * opens its own connection, and a MySqlException becomes a failure result instead of propagating.
 * The Store ticket and link calls need UserId set by one of these paths.
 */
using System.IO;
using System.Security.Cryptography;
using FenviTro.Licensing;
using MySqlConnector;

namespace LabelMeDesktop;

// Works straight on the homepage's MariaDB/MySQL database (schema.sql): accounts,
// this PC's login sessions, licences, Microsoft Store service tickets and links.
public sealed class DatabaseSessionService
{
    /// <summary>
    /// Lifetime of a new session row, added to the server's UTC time when the row is inserted.
    /// </summary>
    private const int SessionDays = 30;
    private const string ServerUnreachableMessage = "홈페이지 서버에 연결할 수 없습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.";
    private const string LoginRequiredMessage = "로그인이 필요합니다.";

    private readonly string _connectionString;
    private readonly string _sessionFilePath;
    /// <summary>
    /// Null until a sign-in, registration or successful refresh, and reset by ClearSession.
    /// </summary>
    private string? _sessionToken;

    public DatabaseSessionService(string connectionString, string sessionFilePath)
    {
        _connectionString = connectionString;
        _sessionFilePath = sessionFilePath;
    }

    public bool IsAuthenticated => UserId != null;

    public string? UserId { get; private set; }

    public string? LicenseName { get; private set; }

    public DateTime? LicenseStartsAt { get; private set; }

    public DateTime? LicenseExpiresAt { get; private set; }

    /// <summary>
    /// Reflects only the last ReadLicenseAsync or ClearSession. It is not rechecked against the
    /// clock, so it stays true after the expiry passes until the next read.
    /// </summary>
    public bool HasActiveLicense => LicenseExpiresAt != null;

    /// <summary>
    /// Checks the password against the stored BCrypt hash, then starts a new session and returns
    /// the licence read on the same connection.
    /// </summary>
    public async Task<AccountLicenseResult> AuthenticateAccountAsync(string userId, string password)
    {
        try
        {
            await using var connection = await OpenAsync();
            await using var command = Command(connection,
                "SELECT password_hash FROM accounts WHERE user_id = @userId", ("@userId", userId));
            // An unknown user gives a null scalar, which fails the pattern test and returns the
            // same message as a wrong password.
            if (await command.ExecuteScalarAsync() is not string passwordHash
                || !BCrypt.Net.BCrypt.Verify(password, passwordHash))
            {
                return new AccountLicenseResult(false, false, "아이디 또는 패스워드가 올바르지 않습니다.");
            }

            await StartSessionAsync(connection, userId);
            return await ReadLicenseAsync(connection);
        }
        catch (MySqlException)
        {
            return new AccountLicenseResult(false, false, ServerUnreachableMessage);
        }
    }

    /// <summary>
    /// The in-memory token takes priority over the file, and whitespace around the file contents is
    /// trimmed.
    /// </summary>
    public async Task<AccountLicenseResult> RefreshLicenseAsync()
    {
        var token = _sessionToken ?? (File.Exists(_sessionFilePath) ? File.ReadAllText(_sessionFilePath).Trim() : null);
        if (string.IsNullOrEmpty(token))
        {
            return new AccountLicenseResult(false, false, LoginRequiredMessage);
        }

        try
        {
            await using var connection = await OpenAsync();
            await using var command = Command(connection,
                "SELECT user_id FROM login_sessions WHERE token = @token AND expires_at > UTC_TIMESTAMP()",
                ("@token", token));
            // No row means the token is unknown or past expires_at. The file and fields are then
            // cleared, so the next start asks for a login.
            if (await command.ExecuteScalarAsync() is not string userId)
            {
                ClearSession();
                return new AccountLicenseResult(false, false, "로그인 세션이 만료되었습니다. 다시 로그인해 주세요.");
            }

            // Keeps the file's token in memory, so SignOut and later refreshes use it without
            // reading the file again.
            _sessionToken = token;
            UserId = userId;
            return await ReadLicenseAsync(connection);
        }
        catch (MySqlException)
        {
            return new AccountLicenseResult(false, false, ServerUnreachableMessage);
        }
    }

    /// <summary>
    /// Success reports whether a licence was found, so a new account without one still counts as
    /// registered and signed in.
    /// </summary>
    public async Task<RegistrationOutcome> RegisterAndLoginAsync(string userId, string password, string name, string email)
    {
        try
        {
            await using var connection = await OpenAsync();
            await using var command = Command(connection,
                "INSERT INTO accounts (user_id, password_hash, name, email, created_at) " +
                "VALUES (@userId, @passwordHash, @name, @email, UTC_TIMESTAMP())",
                ("@userId", userId),
                ("@passwordHash", BCrypt.Net.BCrypt.HashPassword(password)),
                ("@name", name),
                ("@email", email));
            await command.ExecuteNonQueryAsync();
            await StartSessionAsync(connection, userId);
            var result = await ReadLicenseAsync(connection);
            return RegistrationOutcome.Success(result.LicenseActive, result.Message);
        }
        catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
        {
            return RegistrationOutcome.Failure("이미 사용 중인 아이디입니다. 다른 아이디를 입력하세요.");
        }
        catch (MySqlException)
        {
            return RegistrationOutcome.Failure(ServerUnreachableMessage);
        }
    }

    /// <summary>
    /// Runs synchronously. Deleting the server row is best-effort, and the local file and fields
    /// are cleared even when that fails or no token is held.
    /// </summary>
    public void SignOut()
    {
        if (_sessionToken != null)
        {
            try
            {
                using var connection = new MySqlConnection(_connectionString);
                connection.Open();
                using var command = Command(connection,
                    "DELETE FROM login_sessions WHERE token = @token", ("@token", _sessionToken));
                command.ExecuteNonQuery();
            }
            catch (MySqlException)
            {
                // The session still expires on the server; this PC forgets it either way.
            }
        }

        ClearSession();
    }

    /// <summary>
    /// Returns the newest unexpired row of store_service_tickets together with the current UserId.
    /// The query has no user filter.
    /// </summary>
    public async Task<StoreServiceTicketOutcome> GetStoreServiceTicketAsync()
    {
        if (UserId == null)
        {
            return StoreServiceTicketOutcome.Failure(LoginRequiredMessage);
        }

        try
        {
            await using var connection = await OpenAsync();
            await using var command = Command(connection,
                "SELECT ticket FROM store_service_tickets WHERE expires_at > UTC_TIMESTAMP() ORDER BY id DESC LIMIT 1");
            return await command.ExecuteScalarAsync() is string ticket
                ? StoreServiceTicketOutcome.Success(ticket, UserId)
                : StoreServiceTicketOutcome.Failure("홈페이지에서 Microsoft Store 확인 정보를 받지 못했습니다. 잠시 후 다시 시도해 주세요.");
        }
        catch (MySqlException)
        {
            return StoreServiceTicketOutcome.Failure(ServerUnreachableMessage);
        }
    }

    /// <summary>
    /// REPLACE deletes any existing row that collides on a primary or unique key before inserting
    /// this one, so linking again does not fail as a duplicate.
    /// </summary>
    public async Task<StoreLinkOutcome> LinkStoreEntitlementAsync(string collectionsId)
    {
        if (UserId == null)
        {
            return StoreLinkOutcome.Failure(LoginRequiredMessage);
        }

        try
        {
            await using var connection = await OpenAsync();
            await using var command = Command(connection,
                "REPLACE INTO store_links (user_id, collections_id, linked_at) VALUES (@userId, @collectionsId, UTC_TIMESTAMP())",
                ("@userId", UserId),
                ("@collectionsId", collectionsId));
            await command.ExecuteNonQueryAsync();
            return StoreLinkOutcome.Success("Microsoft Store 이용권을 홈페이지 계정에 연결했습니다.");
        }
        catch (MySqlException)
        {
            return StoreLinkOutcome.Failure(ServerUnreachableMessage);
        }
    }

    /// <summary>
    /// The token is 32 random bytes written as 64 uppercase hex characters. The row is inserted
    /// before the file is written, so a failed insert leaves the old file and fields unchanged.
    /// </summary>
    private async Task StartSessionAsync(MySqlConnection connection, string userId)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        await using var command = Command(connection,
            "INSERT INTO login_sessions (token, user_id, machine_name, created_at, expires_at) " +
            $"VALUES (@token, @userId, @machineName, UTC_TIMESTAMP(), UTC_TIMESTAMP() + INTERVAL {SessionDays} DAY)",
            ("@token", token),
            ("@userId", userId),
            ("@machineName", Environment.MachineName));
        await command.ExecuteNonQueryAsync();

        // GetFullPath lets GetDirectoryName return a folder even for a relative path.
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_sessionFilePath))!);
        File.WriteAllText(_sessionFilePath, token);
        _sessionToken = token;
        UserId = userId;
    }

    /// <summary>
    /// Picks the UserId's licence that has started and not yet expired, preferring the latest
    /// expiry when several overlap. Callers must set UserId first, as StartSessionAsync and
    /// RefreshLicenseAsync do.
    /// </summary>
    private async Task<AccountLicenseResult> ReadLicenseAsync(MySqlConnection connection)
    {
        await using var command = Command(connection,
            "SELECT name, starts_at, expires_at FROM licenses " +
            "WHERE user_id = @userId AND starts_at <= UTC_TIMESTAMP() AND expires_at > UTC_TIMESTAMP() " +
            "ORDER BY expires_at DESC LIMIT 1",
            ("@userId", UserId));
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            LicenseName = null;
            LicenseStartsAt = null;
            LicenseExpiresAt = null;
            return new AccountLicenseResult(true, false, "활성 라이선스가 없습니다. 홈페이지 또는 Microsoft Store에서 라이선스를 구매해 주세요.");
        }

        LicenseName = reader.GetString(0);
        // Marked UTC because the columns are compared with UTC_TIMESTAMP. SpecifyKind changes only
        // the Kind, not the clock value.
        LicenseStartsAt = DateTime.SpecifyKind(reader.GetDateTime(1), DateTimeKind.Utc);
        LicenseExpiresAt = DateTime.SpecifyKind(reader.GetDateTime(2), DateTimeKind.Utc);
        return new AccountLicenseResult(true, true, "활성 라이선스가 확인되었습니다.", new AccountLicenseSession(LicenseExpiresAt));
    }

    /// <summary>
    /// The file is removed, so a later RefreshLicenseAsync finds no token and returns the
    /// login-required result.
    /// </summary>
    private void ClearSession()
    {
        if (File.Exists(_sessionFilePath))
        {
            File.Delete(_sessionFilePath);
        }

        _sessionToken = null;
        UserId = null;
        LicenseName = null;
        LicenseStartsAt = null;
        LicenseExpiresAt = null;
    }

    /// <summary>
    /// The caller owns the open connection and disposes it with await using.
    /// </summary>
    private async Task<MySqlConnection> OpenAsync()
    {
        var connection = new MySqlConnection(_connectionString);
        await connection.OpenAsync();
        return connection;
    }

    /// <summary>
    /// Values go in as parameters rather than being spliced into the SQL. The only interpolated
    /// value is the SessionDays constant.
    /// </summary>
    private static MySqlCommand Command(MySqlConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return command;
    }
}
