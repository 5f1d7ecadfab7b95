/*
 * Integration tests that drive DatabaseSessionService against a live database and check its
 * results, its properties, the saved session file and the table rows it leaves. xUnit builds a new
 * instance for each test, so each test gets its own temp folder and random user id and does not
 * see another test's rows keyed by that id. Most tests first register through
 * RegisteredServiceAsync, then seed or alter rows directly with ExecuteAsync, and then call the
 * service again. NewService builds a second service on the same session file, which stands in for
 * an app restart. Dispose deletes the folder but leaves database rows in place.
 */
using MySqlConnector;
using Xunit;

namespace LabelMeDesktop.Tests;

// Runs against the MariaDB database that tests/run.sh creates and loads from src/LabelMeDesktop/schema.sql.
public sealed class DatabaseSessionServiceTests : IDisposable
{
    private const string ConnectionString =
        "Server=localhost;Database=labelcraft_test;User ID=labelcraft_test;Password=labelcraft_test";
    /// <summary>
    /// One password shared by registration and by the login attempts made with this test's id.
    /// </summary>
    private const string Password = "correct horse battery";

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "labelcraft-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and [..20] keeps the first 20, so the id
    /// is always 25 characters long.
    /// </summary>
    private readonly string _userId = "user_" + Guid.NewGuid().ToString("N")[..20];

    /// <summary>
    /// Nothing here creates this directory; the service does that when it saves a session, and one
    /// test creates it itself.
    /// </summary>
    private string SessionFile => Path.Combine(_folder, "LabelCraft", "session.txt");

    public void Dispose()
    {
        // Directory.Delete throws when the folder is missing, and tests that never save a session
        // leave no folder.
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    private DatabaseSessionService NewService() => new(ConnectionString, SessionFile);

    /// <summary>
    /// Passing outcome.Message to the assertion makes a failed registration report the service's
    /// own reason.
    /// </summary>
    private async Task<DatabaseSessionService> RegisteredServiceAsync()
    {
        var service = NewService();
        var outcome = await service.RegisterAndLoginAsync(_userId, Password, "홍길동", "hong@example.com");
        Assert.True(outcome.Succeeded, outcome.Message);
        return service;
    }

    /// <summary>
    /// Uses its own connection, separate from the service. ExecuteScalarAsync returns the first
    /// column of the first row, so an INSERT or UPDATE gives null, while COUNT(*) comes back as a
    /// long, which is why the counts are compared with 0L and 1L.
    /// </summary>
    private static async Task<object?> ExecuteAsync(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new MySqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return await command.ExecuteScalarAsync();
    }

    /// <summary>
    /// startsAt and expiresAt are placed into the SQL text, not bound, so callers can pass
    /// server-side expressions such as UTC_TIMESTAMP() - INTERVAL 1 DAY. Only the user id and name
    /// are parameters.
    /// </summary>
    private Task AddLicenseAsync(string name, string startsAt, string expiresAt) => ExecuteAsync(
        $"INSERT INTO licenses (user_id, name, starts_at, expires_at) VALUES (@userId, @name, {startsAt}, {expiresAt})",
        ("@userId", _userId),
        ("@name", name));

    [Fact]
    public async Task Registration_LogsInWithoutALicence_AndATakenIdIsRefused()
    {
        var service = await RegisteredServiceAsync();

        Assert.True(service.IsAuthenticated);
        Assert.Equal(_userId, service.UserId);
        // Registering creates a session, but no license rows exist yet, so the refresh succeeds
        // with the license inactive.
        var result = await service.RefreshLicenseAsync();
        Assert.True(result.Authenticated);
        Assert.False(result.LicenseActive);
        Assert.False(service.HasActiveLicense);
        Assert.Contains("구매", result.Message);

        // A fresh service registering the same id must be refused.
        var again = await NewService().RegisterAndLoginAsync(_userId, "another password", "김철수", "kim@example.com");
        Assert.False(again.Succeeded);
        Assert.Contains("이미 사용 중인 아이디", again.Message);
    }

    [Fact]
    public async Task Login_ChecksThePasswordHashThatTheHomepageWrites()
    {
        // A hash as PHP's password_hash("rasmuslerdorf", PASSWORD_DEFAULT) writes it.
        await ExecuteAsync(
            "INSERT INTO accounts (user_id, password_hash, name, email, created_at) VALUES (@userId, @hash, 'PHP', 'php@example.com', UTC_TIMESTAMP())",
            ("@userId", _userId),
            ("@hash", "$2y$10$.vGA1O9wmRjrwAVXD98HNOgsNpDczlqm3Jq7KnEd1rVAGv3Fykk1a"));
        var service = NewService();

        var wrongPassword = await service.AuthenticateAccountAsync(_userId, "rasmus");
        var unknownUser = await service.AuthenticateAccountAsync(_userId + "x", "rasmuslerdorf");
        Assert.False(wrongPassword.Authenticated);
        Assert.False(unknownUser.Authenticated);
        Assert.Contains("올바르지 않습니다", wrongPassword.Message);
        Assert.False(service.IsAuthenticated);
        // Failed logins must not write a session file.
        Assert.False(File.Exists(SessionFile));

        var result = await service.AuthenticateAccountAsync(_userId, "rasmuslerdorf");
        Assert.True(result.Authenticated);
        Assert.Equal(_userId, service.UserId);
        Assert.True(File.Exists(SessionFile));
    }

    [Fact]
    public async Task SavedSession_IsRestoredByANewService_UntilItExpires()
    {
        await RegisteredServiceAsync();

        var restarted = NewService();
        // This service never logged in, so authentication can only come from the saved session
        // file.
        var restored = await restarted.RefreshLicenseAsync();
        Assert.True(restored.Authenticated);
        Assert.Equal(_userId, restarted.UserId);

        await ExecuteAsync(
            "UPDATE login_sessions SET expires_at = UTC_TIMESTAMP() - INTERVAL 1 MINUTE WHERE user_id = @userId",
            ("@userId", _userId));
        // Once the session row's expiry is a minute in the past, the refresh fails, and the
        // service clears its state and deletes the file.
        var expired = await restarted.RefreshLicenseAsync();
        Assert.False(expired.Authenticated);
        Assert.Contains("만료", expired.Message);
        Assert.False(restarted.IsAuthenticated);
        Assert.False(File.Exists(SessionFile));
    }

    [Fact]
    public async Task Licence_IsActiveOnlyWhileValidNow_AndTheLongestIsShown()
    {
        var service = await RegisteredServiceAsync();
        await AddLicenseAsync("expired", "UTC_TIMESTAMP() - INTERVAL 60 DAY", "UTC_TIMESTAMP() - INTERVAL 1 DAY");
        await AddLicenseAsync("not yet", "UTC_TIMESTAMP() + INTERVAL 1 DAY", "UTC_TIMESTAMP() + INTERVAL 400 DAY");

        // Neither license covers the present: one ended a day ago and the other starts tomorrow.
        // So no license is active and no expiry is exposed.
        Assert.False((await service.RefreshLicenseAsync()).LicenseActive);
        Assert.Null(service.LicenseExpiresAt);

        // Both of these cover the present. The 363-day license ends later, so its name and dates
        // are the ones exposed.
        await AddLicenseAsync("3개월 이용권", "UTC_TIMESTAMP() - INTERVAL 1 DAY", "UTC_TIMESTAMP() + INTERVAL 89 DAY");
        await AddLicenseAsync("12개월 이용권", "UTC_TIMESTAMP() - INTERVAL 2 DAY", "UTC_TIMESTAMP() + INTERVAL 363 DAY");
        var result = await service.RefreshLicenseAsync();

        Assert.True(result.Authenticated);
        Assert.True(result.LicenseActive);
        Assert.True(service.HasActiveLicense);
        Assert.Equal("12개월 이용권", service.LicenseName);
        Assert.Equal(DateTimeKind.Utc, service.LicenseExpiresAt!.Value.Kind);
        // The ±0.1 day range, about 2.4 hours, absorbs the time between the insert and this check.
        Assert.InRange((service.LicenseExpiresAt.Value - DateTime.UtcNow).TotalDays, 362.9, 363.1);
        Assert.InRange((DateTime.UtcNow - service.LicenseStartsAt!.Value).TotalDays, 1.9, 2.1);
        // The session result carries the same expiry as the chosen license.
        Assert.Equal(service.LicenseExpiresAt, result.Session?.ExpiresAt);
    }

    [Fact]
    public async Task SignOut_EndsTheSessionInTheDatabaseAndTheSavedFile()
    {
        var service = await RegisteredServiceAsync();

        service.SignOut();

        Assert.False(service.IsAuthenticated);
        Assert.Null(service.UserId);
        Assert.False(File.Exists(SessionFile));
        // SignOut removes the user's login_sessions rows as well as the file, so a fresh service
        // cannot restore the session.
        Assert.Equal(0L, await ExecuteAsync("SELECT COUNT(*) FROM login_sessions WHERE user_id = @userId", ("@userId", _userId)));
        Assert.False((await NewService().RefreshLicenseAsync()).Authenticated);
    }

    [Fact]
    public async Task StoreTicket_MustBeUnexpired_AndTheLinkIsKeptOnceAUser()
    {
        var service = await RegisteredServiceAsync();
        // Clears the whole table, not just this user's rows, so the first request finds no ticket
        // at all.
        await ExecuteAsync("DELETE FROM store_service_tickets");

        Assert.False((await service.GetStoreServiceTicketAsync()).Succeeded);

        // 'older' and 'newest' share the same expiry, so picking 'newest' shows the choice favours
        // the later-inserted row. 'expired' must be skipped.
        await ExecuteAsync("INSERT INTO store_service_tickets (ticket, expires_at) VALUES ('older', UTC_TIMESTAMP() + INTERVAL 1 HOUR)");
        await ExecuteAsync("INSERT INTO store_service_tickets (ticket, expires_at) VALUES ('newest', UTC_TIMESTAMP() + INTERVAL 1 HOUR)");
        await ExecuteAsync("INSERT INTO store_service_tickets (ticket, expires_at) VALUES ('expired', UTC_TIMESTAMP() - INTERVAL 1 MINUTE)");
        var ticket = await service.GetStoreServiceTicketAsync();
        Assert.True(ticket.Succeeded, ticket.Message);
        Assert.Equal("newest", ticket.ServiceTicket);
        Assert.Equal(_userId, ticket.PublisherUserId);

        Assert.True((await service.LinkStoreEntitlementAsync("collections-1")).Succeeded);
        // Linking again overwrites the earlier value: one row remains, holding collections-2.
        var relinked = await service.LinkStoreEntitlementAsync("collections-2");
        Assert.True(relinked.Succeeded);
        Assert.NotEmpty(relinked.Message);
        Assert.Equal(1L, await ExecuteAsync("SELECT COUNT(*) FROM store_links WHERE user_id = @userId", ("@userId", _userId)));
        Assert.Equal("collections-2", await ExecuteAsync("SELECT collections_id FROM store_links WHERE user_id = @userId", ("@userId", _userId)));
    }

    [Fact]
    public async Task UnreachableDatabase_IsAnsweredWithAMessage()
    {
        // Port 1 makes every call fail to connect.
        var service = new DatabaseSessionService("Server=localhost;Port=1;Database=labelcraft_test;User ID=x;Password=x", SessionFile);
        Directory.CreateDirectory(Path.GetDirectoryName(SessionFile)!);
        // A saved token makes RefreshLicenseAsync try to restore a session before it fails.
        await File.WriteAllTextAsync(SessionFile, "saved-token");

        var refreshed = await service.RefreshLicenseAsync();
        var login = await service.AuthenticateAccountAsync(_userId, Password);
        var registration = await service.RegisterAndLoginAsync(_userId, Password, "홍길동", "hong@example.com");

        Assert.All(new[] { refreshed.Message, login.Message, registration.Message }, message => Assert.Contains("서버에 연결할 수 없습니다", message));
        Assert.False(refreshed.Authenticated);
        Assert.False(registration.Succeeded);
        // A connection failure must not delete the saved session file, unlike an expired session.
        Assert.True(File.Exists(SessionFile));
    }
}
