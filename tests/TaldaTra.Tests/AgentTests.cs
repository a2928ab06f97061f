/*
 * Drives the agent end to end against the shared test server. The tests cover sign-in and
 * remembered credentials, token refresh, the profile's stores and locations, saved settings, the
 * LAN printer dialog, queued device jobs, test scans and prints, and the update check. Most tests
 * build a fresh Agent, sign in and pick a store and location through SignInAndSelect, then drive
 * its services. They assert on what the server recorded or on the recording printer, scanner and
 * system objects that the Hardware helper wires into a HardwareService. Tests that change server
 * state put it back in a finally block, because every test in the collection sees the same server.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TaldaTra.Logic.Models;
using TaldaTra.Logic.Models.Devices;
using TaldaTra.Logic.Services;
using TaldaTra.Shared.EventArgs;
using TaldaTra.ViewModels;
using Xunit;

namespace TaldaTra.Tests;

/// <summary>
/// The xUnit collection runs these tests one after another and hands each of them the same
/// ServerFixture. That is why any server setting changed here has to be restored.
/// </summary>
[Collection("server")]
public class AgentTests
{
    private readonly ServerFixture _server;

    public AgentTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task Sign_in_gives_live_tokens_and_refuses_missing_or_wrong_passwords()
    {
        var agent = new Agent();
        // The last argument false keeps the credentials from being remembered. The result's Value
        // carries the tokens, and IsExpired on them must be false right after sign-in.
        var ok = await agent.Auth.Login(ServerFixture.Email, ServerFixture.Password, false);
        Assert.True(ok.IsOk);
        Assert.False(ok.Value!.IsExpired());
        Assert.True(agent.Auth.IsAuthenticated);

        // Fresh agents are used for the refusals, so the successful sign-in above cannot affect
        // them. A null password and a wrong one are told apart by their error types.
        Assert.Equal("NULL_USERNAME_OR_PASSWORD", (await new Agent().Auth.Login(ServerFixture.Email, null!, false)).Error!.Type);
        Assert.Equal("RELAYED_PING_ERROR", (await new Agent().Auth.Login(ServerFixture.Email, "wrong", false)).Error!.Type);
    }

    [Fact]
    public async Task Remembered_credentials_sign_in_again_until_sign_out()
    {
        // Passing true remembers the credentials beyond this agent, so a second Agent can sign in
        // with the parameterless Login.
        Assert.True((await new Agent().Auth.Login(ServerFixture.Email, ServerFixture.Password, true)).IsOk);

        var nextStart = new Agent();
        Assert.True((await nextStart.Auth.Login()).IsOk);
        // After Logout the remembered credentials are gone, so the next parameterless Login fails
        // the same way as a missing password.
        await nextStart.Auth.Logout();
        Assert.False(nextStart.Auth.IsAuthenticated);

        Assert.Equal("NULL_USERNAME_OR_PASSWORD", (await new Agent().Auth.Login()).Error!.Type);
    }

    [Fact]
    public async Task Access_token_is_refreshed_before_it_expires_also_after_signing_out_and_in_again()
    {
        var agent = new Agent();
        Assert.True((await agent.Auth.Login(ServerFixture.Email, ServerFixture.Password, false)).IsOk);
        // Signing out and in again checks that refreshing still works for a session started after
        // a logout.
        await agent.Auth.Logout();
        // Shortens the token lifetime on the server so that a refresh is expected within the wait
        // below. The finally block puts back 3600 for the other tests.
        _server.State.AccessTokenLifetimeSeconds = 1802;
        try
        {
            var first = (await agent.Auth.Login(ServerFixture.Email, ServerFixture.Password, false)).Value!.AccessToken;
            // A different access token without any call from the test means the agent refreshed on
            // its own. IsExpired then confirms the new token is still valid.
            await Wait.Until(() => agent.Auth.Tokens.AccessToken != first, 20);
            Assert.False(agent.Auth.Tokens.IsExpired());
            await agent.Auth.Logout();
        }
        finally
        {
            _server.State.AccessTokenLifetimeSeconds = 3600;
        }
    }

    [Fact]
    public async Task Profile_stores_and_locations_are_fetched_and_a_location_update_reaches_the_server()
    {
        var agent = new Agent();
        // SignInAndSelect returns the selected store and location, and the later client calls use
        // them as their target.
        var (store, location) = await agent.SignInAndSelect();
        Assert.Equal("Ana Lopez", agent.Users.GetFullName());
        // Names are sorted before comparing, so the order in which the server returns stores does
        // not matter.
        Assert.Equal(new[] { "Alpha Store", "Beta Store" }, agent.Stores.GetStores().Select(s => s.Name).OrderBy(n => n));
        // The store's URL-safe identifier is the key the server uses for per-store data, as the
        // Queue and Uploads calls in later tests show.
        Assert.Equal("alpha", store.GetUrlSafeIdentifier());

        // Keeps the location's Id and Name and sets a new LastHwaVersion, which the read-back
        // below must show.
        var update = new PellenixLocation { Id = location.Id, Name = location.Name, RestaurantId = 1, CurrentFlag = 1, LastHwaVersion = "2.6.0" };
        Assert.True((await agent.Client.UpdateLocation(store, update)).IsOk);
        var readBack = (await agent.Client.GetAllLocations(store)).Value!.Single(l => l.Id == location.Id);
        Assert.Equal("2.6.0", readBack.LastHwaVersion);

        // CreateANewLocation exists only on the concrete LorveTraClient, hence the cast. It takes
        // no store argument, yet the new location must appear in the selected store's list.
        Assert.True((await ((TaldaTra.LorveTra.LorveTraClient)agent.Client).CreateANewLocation("Kiosk", "2.6.0")).IsOk);
        Assert.Single((await agent.Client.GetAllLocations(store)).Value!, l => l.Name == "Kiosk");
    }

    [Fact]
    public async Task Selected_store_drives_the_relative_HintsService_calls()
    {
        var agent = new Agent();
        // The selected store is what the relative calls such as GetConfig and HealthCheck are made
        // against.
        await agent.SignInAndSelect(storeName: "Alpha Store");
        var config = await agent.Client.GetConfig("RECEIPT_WIDTH");
        Assert.Equal("80", config.Value!.Value);
        Assert.True(await agent.Client.HealthCheck());

        // After signing out and publishing SignOut, the same relative call must come back as an
        // error rather than a value.
        await agent.Auth.Logout();
        agent.Events.GetEvent<SignOut>().Publish();
        Assert.True((await agent.Client.GetConfig("RECEIPT_WIDTH")).IsError);
    }

    [Fact]
    public async Task Choices_are_kept_in_settings_and_read_back()
    {
        var agent = new Agent();
        var (store, location) = await agent.SignInAndSelect();
        // Each choice is saved with its own call before the settings are read back.
        await agent.Storage.SaveStore(store);
        await agent.Storage.SaveLocation(location);
        await agent.Storage.SaveReceiptPrinter(new ReceiptPrinter("EPSON-1", "EPSON"));
        await agent.Storage.SaveLanPrinters(new List<LanLabelPrinter>
        {
            new("127.0.0.11", "9101"), new("127.0.0.12", "9102"), new("127.0.0.13", "9103")
        });

        // A separate StorageService instance reads the settings, so the values must be readable
        // beyond the agent's own storage object.
        var settings = await new StorageService(NullLogger<StorageService>.Instance).GetSettings();
        // Settings keep only the Ids of the store, the location and the receipt printer, not the
        // whole objects.
        Assert.Equal(store.Id, settings.Store);
        Assert.Equal(location.Id, settings.Location);
        Assert.Equal("EPSON-1", settings.ReceiptPrinter);
        var lan = await agent.Storage.GetLanPrintersAsync();
        // LAN printers come back in the order they were saved, each with its address and port.
        Assert.Equal(new[] { "127.0.0.11:9101", "127.0.0.12:9102", "127.0.0.13:9103" }, lan.Select(p => $"{p.IpAddress}:{p.Port}"));
    }

    [Fact]
    public async Task Lan_printer_dialog_keeps_each_row_at_its_position_with_a_blank_row_as_no_printer()
    {
        var agent = new Agent();
        // Only the HardwareService is needed here, so the recording objects are discarded.
        var (hardware, _, _, _) = Hardware(agent);
        await agent.Storage.SaveLanPrinters(new List<LanLabelPrinter>
        {
            new("127.0.0.11", "9101"), new("127.0.0.12", "9102"), new("127.0.0.13", "9103")
        });
        // The dialog fills its fields after construction, hence the wait for the first saved
        // address to appear.
        var dialog = new LanConfigurationViewModel(NullLogger<LanConfigurationViewModel>.Instance, hardware, agent.Storage);
        await Wait.Until(() => dialog.TinyIpAddress == "127.0.0.11");

        // Clearing the first row's address and saving must store no tiny label printer, while the
        // small row keeps its printer.
        dialog.TinyIpAddress = "";
        dialog.SaveCommand.Execute(null);
        // Settings are read with .Result inside the condition because Wait.Until takes a
        // synchronous predicate.
        await Wait.Until(() => agent.Storage.GetSettings().Result?.LanPrintersSettings is { TinyLabel: null, SmallLabel: not null });

        // A second dialog reads the saved settings back. The small and normal rows still hold the
        // second and third printers, so the blank first row did not shift the others up.
        var reopened = new LanConfigurationViewModel(NullLogger<LanConfigurationViewModel>.Instance, hardware, agent.Storage);
        await Wait.Until(() => reopened.NormalIpAddress == "127.0.0.13");
        Assert.Equal((null, "127.0.0.12", "9102"), (reopened.TinyIpAddress, reopened.SmallIpAddress, reopened.SmallPort));
    }

    /// <summary>
    /// Builds a HardwareService over the agent's client, storage, events and stores, passing one
    /// RecordingSystem in three parameter positions. It returns the recording objects so tests can
    /// inspect what was printed, scanned, opened or shown.
    /// </summary>
    private static (HardwareService Hardware, RecordingPrinters Printers, RecordingScannerService Scanners, RecordingSystem System) Hardware(Agent agent)
    {
        var printers = new RecordingPrinters();
        var scanners = new RecordingScannerService();
        var system = new RecordingSystem();
        var hardware = new HardwareService(NullLogger<HardwareService>.Instance, agent.Client, system, printers, agent.Storage,
            agent.Events, system, system, scanners, agent.Stores);
        return (hardware, printers, scanners, system);
    }

    [Fact]
    public async Task Queued_jobs_reach_the_selected_printers_and_scanner_and_the_scan_is_uploaded_unknown_jobs_skipped_and_a_refused_upload_shown()
    {
        var agent = new Agent();
        // Jobs are queued on the server per store identifier and location name, so the test
        // selects the BackOffice location and queues under its name.
        var (store, location) = await agent.SignInAndSelect(locationName: "BackOffice");
        var (hardware, printers, scanners, system) = Hardware(agent);
        // The first receipt printer, the first label printer and the flatbed scanner are selected,
        // so each queued job type has a target device.
        hardware.SetSelectedReceiptPrinter(printers.ReceiptPrinters[0]);
        hardware.SetSelectedLabelPrinter(printers.LabelPrinters[0]);
        hardware.SetSelectedFlatbedScanner(scanners.Scanner);

        // Print content travels URL-encoded, and the assertion below expects the printer to
        // receive it decoded. CheckNextActionDevice is called once after each job is queued.
        await _server.Queue("alpha", location.Name!, "PRINT_RECEIPT", new { printContent = "%3Cb%3EHello%3C%2Fb%3E" });
        await hardware.CheckNextActionDevice();
        await _server.Queue("alpha", location.Name!, "PRINT_ZEBRA", new { printContent = "%5EXA%5EFDlabel%5EFS%5EXZ" });
        await hardware.CheckNextActionDevice();
        // Each print is recorded as printer Id and content, in the order the jobs were handled.
        Assert.Equal(new[] { "EPSON-1:<b>Hello</b>", "ZDesigner-1:^XA^FDlabel^FS^XZ" }, printers.Printed.Select(p => $"{p.Printer.Id}:{p.Content}"));

        await _server.Queue("alpha", location.Name!, "PAGE_SCAN", new { type = "ORDER", typeID = "42", detailText = "Invoice", detailName = "invoice.png", requestedDpi = 300 });
        await hardware.CheckNextActionDevice();
        // The upload may finish after CheckNextActionDevice returns, so the test polls the
        // server's upload list for typeID 42.
        await Wait.Until(() => _server.Uploads("alpha").Result.Any(u => u.TypeId == "42"));
        var upload = (await _server.Uploads("alpha")).Single(u => u.TypeId == "42");
        Assert.Equal(("ORDER", 4, "invoice.png", "Invoice"), (upload.UploadType, upload.Size, upload.FileDescription, upload.DetailName));
        // The job's requestedDpi reaches the scanner as the resolution of its last scan.
        Assert.Equal(300, scanners.Scanner.LastDpi);
        // Toasts is read under its own lock because it may be written while the wait polls it.
        await Wait.Until(() => { lock (system.Toasts) return system.Toasts.Contains("info:Document was uploaded successfully"); });

        // PRINT_LASER is skipped as an unknown job. The second call finds nothing to print, so the
        // count stays at two.
        await _server.Queue("alpha", location.Name!, "PRINT_LASER", new { printContent = "x" });
        await hardware.CheckNextActionDevice();
        await hardware.CheckNextActionDevice();
        Assert.Equal(2, printers.Printed.Count);

        // Clearing the tokens during the scan makes the following upload be refused. That must
        // show an error toast and no second success toast.
        scanners.Scanner.OnScan = agent.Auth.ClearTokens;
        await _server.Queue("alpha", location.Name!, "PAGE_SCAN", new { type = "ORDER", typeID = "43", detailText = "Receipt", detailName = "receipt.png" });
        await hardware.CheckNextActionDevice();
        await Wait.Until(() => { lock (system.Toasts) return system.Toasts.Any(t => t.StartsWith("error:")); });
        Assert.Single(system.Toasts, "info:Document was uploaded successfully");
    }

    [Fact]
    public async Task Twenty_failed_polls_raise_the_error_and_a_good_poll_clears_it()
    {
        var agent = new Agent();
        var (store, _) = await agent.SignInAndSelect();
        var (hardware, _, _, system) = Hardware(agent);
        var errors = new List<ErrorEventViewData>();
        // Errors are collected under a lock because the event can be raised while the test thread
        // reads the list.
        agent.Events.GetEvent<ErrorEvent>().Subscribe(e => { lock (errors) errors.Add(e); });

        // A store the server does not know makes every poll fail.
        agent.Stores.SetCurrentStore(new PellenixStore { Id = "closed-store", Name = "Closed" });
        // Nineteen failed polls leave the counter one short of the twenty that raise the error, so
        // the first failure of the polling loop crosses it.
        for (var i = 0; i < 19; i++) await hardware.CheckNextActionDevice();
        Assert.Equal(19, agent.Client.ConsecutiveApiErrors);

        hardware.StartJobPolling();
        await Wait.Until(() => { lock (errors) return errors.Any(e => e.IsError); });
        Assert.Contains(system.Toasts, t => t.StartsWith("error:"));

        // Putting the valid store back lets a poll succeed, and the last ErrorEvent must then
        // carry IsError false.
        agent.Stores.SetCurrentStore(store);
        await Wait.Until(() => { lock (errors) return errors.Count > 0 && !errors[^1].IsError; });
        // Polling is stopped so the loop does not keep running after the test.
        hardware.StopJobPolling();
    }

    [Fact]
    public async Task Device_lists_refresh_and_test_scan_and_prints_go_to_the_devices()
    {
        var agent = new Agent();
        var (hardware, printers, scanners, system) = Hardware(agent);
        var refreshed = 0;
        agent.Events.GetEvent<RefreshDevices>().Subscribe(() => refreshed++);

        // The first update finds the lists unchanged, so no RefreshDevices is published.
        await hardware.UpdateDevicesLists();
        Assert.Equal(0, refreshed);
        // A newly connected receipt printer changes the list. The next update then publishes
        // RefreshDevices once and lists two receipt printers.
        printers.Connected.Add(new ReceiptPrinter("STAR-2", "Star TSP100"));
        await hardware.UpdateDevicesLists();
        Assert.Equal(1, refreshed);
        Assert.Equal(2, hardware.PrinterReceiptList.Count);

        // A good test scan returns SCAN OK and opens the scanned file through the system object,
        // and that file must exist.
        Assert.Equal("SCAN OK", (await hardware.FlatbedScannerTest(scanners.Scanner)).Value);
        Assert.True(File.Exists(system.Opened.Single()));
        // With an error set on the scanner, the result's Error puts Scan unsuccessful on the first
        // line and the scanner's message on the second.
        scanners.Scanner.Error = "paper empty";
        Assert.Equal("Scan unsuccessful\npaper empty", (await hardware.FlatbedScannerTest(scanners.Scanner)).Error);

        // Both test prints are flagged as tests. The label print goes to a LanLabelPrinter built
        // from the address, with the port string turned into the number 9100.
        hardware.TestPrintReceipt(printers.ReceiptPrinters[1]);
        hardware.TestPrintLabel("127.0.0.1", "9100");
        Assert.Equal(new[] { "STAR-2:True", "127.0.0.1:True" }, printers.Printed.Select(p => $"{p.Printer.Id}:{p.Test}"));
        Assert.Equal(9100, ((LanLabelPrinter)printers.Printed[1].Printer).Port);
    }

    [Fact]
    public async Task Update_is_found_after_sign_in_downloaded_and_installed_on_request_and_a_failed_check_is_made_again_at_the_next_sign_in()
    {
        var agent = new Agent();
        var system = new RecordingSystem();
        // One RecordingSystem is passed for five of the service's parameters, so downloads,
        // installs and toasts are all recorded in one place.
        var updates = new UpdateService(NullLogger<UpdateService>.Instance, system, system, system, agent.Events, system, system);
        // A version with three parts makes the check fail with a format error. The finally block
        // restores a four-part version for later steps and tests.
        _server.State.LatestVersion = "2.7";
        try
        {
            Assert.Equal("Version should be in major.minor.build.revision format", (await updates.AskForNewVersion()).Error);
            // Publishing SignIn starts a check that reports it could not check for updates while
            // the server's version is malformed.
            agent.Events.GetEvent<SignIn>().Publish();
            await Wait.Until(() => { lock (system.Toasts) return system.Toasts.Any(t => t.StartsWith("info:Could not check")); });
        }
        finally
        {
            _server.State.LatestVersion = "2.7.0.0";
        }

        // With a valid four-part version the check returns it as a Version.
        Assert.Equal(new Version(2, 7, 0, 0), (await updates.AskForNewVersion()).Value);
        // Signs in again until the failed check's loop has ended and a new one starts.
        await Wait.Until(() =>
        {
            agent.Events.GetEvent<SignIn>().Publish();
            lock (system.Toasts) return system.Toasts.Contains("update");
        });
        // Publishing Update has the offered package downloaded and installed, and the system
        // object records the installed file's path.
        agent.Events.GetEvent<Update>().Publish();
        await Wait.Until(() => { lock (system.Installed) return system.Installed.Count == 1; });
        Assert.StartsWith("Stand-in update package", File.ReadAllText(system.Installed[0]));
        agent.Events.GetEvent<SignOut>().Publish();
    }
}
