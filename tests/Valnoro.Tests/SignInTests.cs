/*
 * Covers getting into a lab: registering one with a public plan, signing in, choosing between two
 * labs under one account, resuming the last lab offline and online, and signing out. ApiException
 * carries the HTTP status in Code and the server's message in Details or Message.
 * AppSession.Current holds the open session; sign-out must clear it and the stored session, so
 * nothing can resume.
 */
using Valnoro.ApiClient;
using Valnoro.Core;
using Valnoro.Desktop.Services;
using Xunit;

namespace Valnoro.Tests;

public class SignInTests
{
    [Fact]
    public async Task Register_a_laboratory_loads_plans_reports_the_trial_end_and_shows_a_bad_field()
    {
        await TestServer.StartAsync();
        // The client uses the saved API address, normalised, in the same way the desktop app
        // reaches the server.
        using var api = new ValnoroApiClient(ApiBaseUrl.Normalize(DesktopSettings.LoadApiBase()));
        var plan = (await api.FetchPublicPlansAsync()).Single(p => p.Code == "clinic");
        var request = new LaboratoryRegistrationRequest
        {
            Name = "North Lab", City = "Multan", Phone = "061-222", PlanCode = plan.Code,
            AdminName = "Omar Farooq", AdminEmail = "omar-" + Guid.NewGuid().ToString("N")[..6] + "@example.com", AdminPassword = "long-enough",
        };

        var result = await api.RegisterLaboratoryAsync(request);
        Assert.Equal("North Lab", result.LaboratoryName);
        // The trial end is today's UTC date plus the plan's trial days in yyyy-MM-dd form; with 14
        // trial days it falls two weeks on.
        Assert.Equal(DateTime.UtcNow.Date.AddDays(plan.TrialDays).ToString("yyyy-MM-dd"), result.TrialEndsOn);
        Assert.Equal(request.AdminEmail, result.AdminEmail);

        // A new email means the short password is the only field the server can refuse.
        request.AdminEmail = "new-" + request.AdminEmail;
        request.AdminPassword = "short";
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.RegisterLaboratoryAsync(request));
        Assert.Equal(422, refused.Code);
        Assert.Equal("Password must be at least 8 characters.", refused.Details);

        // A server address pasted with the portal's /api/public/s path reaches the same API.
        using var pasted = new ValnoroApiClient(TestServer.Url + "/api/public/s");
        Assert.Contains(await pasted.FetchPublicPlansAsync(), p => p.Code == "clinic");
    }

    [Fact]
    public async Task Sign_in_opens_a_writable_session_with_branch_profile_and_catalogue()
    {
        var session = await TestLab.SignInAsync();

        Assert.True(session.Gate.CanWrite(DateTime.UtcNow));
        Assert.StartsWith("Lab ", session.LaboratoryName);
        Assert.Equal(TestLab.AdminName, session.UserName);
        Assert.Contains("result.enter", session.Permissions);
        Assert.Equal(session.Db.ListActiveBranches()[0].Id, session.BranchId);
        // A new lab is expected to start with five active catalogue tests.
        Assert.Equal(5, session.Db.ListActiveTests().Count);
        Assert.Equal(TestServer.Url, session.ApiBase);
        Assert.Same(session, AppSession.Current);
    }

    [Fact]
    public async Task Sign_in_asks_for_the_laboratory_when_the_account_has_two_and_refuses_a_wrong_password()
    {
        var (email, _) = await TestLab.RegisterAsync();
        // Registering a second lab under the same email gives the account two memberships.
        var (_, secondName) = await TestLab.RegisterAsync(email);
        using var api = new ValnoroApiClient(TestServer.Url);

        var login = await api.LoginAsync(email, TestLab.Password);
        Assert.True(login.SelectionRequired);
        Assert.Equal(2, login.Memberships.Count);
        // A membership's ToString is matched against the lab name returned by the registration.
        var second = login.Memberships.Single(m => m.ToString() == secondName);
        // The selection token from the login, with the chosen membership's type and id, exchanges
        // for that lab's access token.
        var selected = await api.SelectWorkspaceAsync(login.SelectionToken!, second.MembershipType, second.MembershipId);
        Assert.Equal(second.LaboratoryId, selected.LaboratoryId);
        Assert.False(string.IsNullOrEmpty(selected.AccessToken));

        var refused = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(email, "wrong-password"));
        Assert.Equal(401, refused.Code);
    }

    [Fact]
    public async Task Last_laboratory_reopens_offline_and_online_until_sign_out()
    {
        var signedIn = await TestLab.SignInAsync();

        await TestServer.StopAsync();
        // With the server down, the last lab is restored from what was stored at sign-in,
        // writable, with "(offline)" in place of the user's name.
        var offline = await AppSession.TryResumeOfflineAsync(TestServer.Url);
        Assert.Equal(signedIn.LaboratoryId, offline!.LaboratoryId);
        Assert.True(offline.Gate.CanWrite(DateTime.UtcNow));
        Assert.Equal("(offline)", offline.UserName);

        await TestServer.StartAsync();
        // Once the server is back, a sync fills in the real user name and permissions.
        await offline.SyncNowAsync();
        Assert.Equal(TestLab.AdminName, offline.UserName);
        Assert.Contains("order.view", offline.Permissions);
        var online = await AppSession.TryResumeOfflineAsync(TestServer.Url);
        Assert.Equal(TestLab.AdminName, online!.UserName);
        Assert.Contains("order.view", online.Permissions);

        // MainWindow.SignOut_OnClick
        await online.Api.LogoutAsync();
        // After logout, the server refuses the old access token with 401.
        var ended = await Assert.ThrowsAsync<ApiException>(() => online.Api.GetMeAsync());
        Assert.Equal(401, ended.Code);
        online.SignOutLocal();
        Assert.Null(AppSession.Current);
        // SignOutLocal also clears what is needed for resuming, so no session reopens even with
        // the server running.
        Assert.Null(await AppSession.TryResumeOfflineAsync(TestServer.Url));
    }
}
