using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Valnoro.ApiClient;
using Valnoro.Desktop.Services;
using ValnoroServer;

namespace Valnoro.Tests;

/// <summary>
/// The server stand-in, hosted in this process on 127.0.0.1. It keeps one port and one store for the
/// whole run, so a test can stop it (the PC goes offline) and start it again with its data.
/// </summary>
internal static class TestServer
{
    public static readonly Store Store = new();
    private static readonly int Port = FreePort();
    private static WebApplication? _app;

    public static string Url => $"http://127.0.0.1:{Port}";

    public static async Task StartAsync()
    {
        if (_app is not null)
            return;
        // The desktop finds its server through VALNORO_API_BASE (DesktopSettings.LoadApiBase).
        Environment.SetEnvironmentVariable("VALNORO_API_BASE", Url);
        _app = Api.Build(["--urls", Url], Store);
        await _app.StartAsync();
    }

    public static async Task StopAsync()
    {
        await _app!.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>Laboratories registered and signed in as the desktop's windows do it.</summary>
internal static class TestLab
{
    public const string Password = "secret-123";
    public const string AdminName = "Ayesha Malik";

    public static async Task<(string Email, string Name)> RegisterAsync(string? email = null)
    {
        await TestServer.StartAsync();
        var name = "Lab " + Guid.NewGuid().ToString("N")[..6];
        email ??= Guid.NewGuid().ToString("N")[..10] + "@example.com";
        using var api = new ValnoroApiClient(ApiBaseUrl.Normalize(DesktopSettings.LoadApiBase()));
        await api.RegisterLaboratoryAsync(new LaboratoryRegistrationRequest
        {
            Name = name, City = "Lahore", Phone = "042-111", PlanCode = "starter",
            AdminName = AdminName, AdminEmail = email, AdminPassword = Password,
        });
        return (email, name);
    }

    /// <summary>LoginWindow.SignIn_OnClick then OpenShellAsync, for a new one-laboratory account.</summary>
    public static async Task<AppSession> SignInAsync()
    {
        var (email, _) = await RegisterAsync();
        var baseUrl = ApiBaseUrl.Normalize(DesktopSettings.LoadApiBase());
        using var api = new ValnoroApiClient(baseUrl);
        var login = await api.LoginAsync(email, Password);
        SessionVault.Save(login.LaboratoryId!.Value, login.RefreshToken!);
        return await AppSession.SignInAsync(baseUrl, login);
    }

    public static Task<OfflineWriteService.PatientRegisterLocalResult> AddPatientAsync(string name) =>
        OfflineWriteService.RegisterPatientPreferOnlineAsync(new
        {
            full_name = name, gender = "female", age_years = "34", city = "Lahore", mobile = "0300-1234567", consent = true,
        });

    /// <summary>The order that PosView.Pay_OnClick posts; returns the placed order as GET orders/{id} gives it.</summary>
    public static async Task<JsonElement> SellAsync(AppSession session, int patientId, int testCount, int discountPaisa, int amountPaisa = -1)
    {
        var tests = session.Db.ListActiveTests().Take(testCount).ToList();
        var payable = tests.Sum(t => t.PricePaisa) - discountPaisa;
        var placed = await session.Api.PostJsonAsync("api/v1/orders", new
        {
            patient_id = patientId,
            test_ids = tests.Select(t => t.Id).ToArray(),
            discount_paisa = discountPaisa,
            method = "cash",
            amount_paisa = amountPaisa < 0 ? payable : amountPaisa,
            referring_doctor_id = 0,
            referring_doctor_name = "Dr Walk-in",
        }, "ord-" + Guid.NewGuid().ToString("N")[..16]);
        var detail = await session.Api.GetJsonAsync($"api/v1/orders/{placed.GetProperty("order").GetProperty("id").GetInt32()}");
        return detail.GetProperty("order");
    }
}
