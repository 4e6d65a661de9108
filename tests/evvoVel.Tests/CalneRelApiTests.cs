/*
 * Runs CalneRelApiService against a LoopbackServer whose replies come from Host, a fake of the Web
 * Controller that keeps inputs and the preview number in memory. Host answers a request with no
 * Function with a state XML document, and answers the function named in Refused with 500. Each
 * test builds the service with a two-argument callback that does nothing and with a junction
 * delegate that returns a prepared result. The tests then check the requests the server received
 * and the statuses the import methods return.
 */
using System.Web;
using System.Xml.Linq;
using evvoVel.Models;
using evvoVel.Services;
using Xunit;
using JunctionResult = evvoVel.Services.CalneRelVirtualSetJunctionService.JunctionOperationResult;

namespace evvoVel.Tests;

// ProtectedDriveTests starts a process named calneRel, which IsProcessRunning would see.
[Collection("calneRel processes")]
public class CalneRelApiTests
{
    /// <summary>Plays calneRel's Web Controller: the state document and the functions the service calls.</summary>
    private sealed class Host
    {
        /// <summary>
        /// Starts with one input, key k1 numbered 1, so the first added input becomes k2 numbered
        /// 2.
        /// </summary>
        public readonly List<CalneRelInputInfo> Inputs = [new() { Key = "k1", Number = 1, Title = "Studio A" }];
        public int Preview;
        public string? Refused;

        /// <summary>
        /// Returns an HTTP status and a body for each request the LoopbackServer passes in.
        /// </summary>
        public (int, string) Handle(LoopbackServer.Request request)
        {
            // PathAndQuery is relative, so a placeholder scheme and host are put in front for Uri
            // to parse it.
            var query = HttpUtility.ParseQueryString(new Uri("http://host" + request.PathAndQuery).Query);
            var function = query["Function"];
            if (function is null)
            {
                return (200, new XElement("calneRel",
                    new XElement("version", "27.0.0.49"),
                    new XElement("videoFormat", "1080p50"),
                    new XElement("inputs", Inputs.Select(i => new XElement("input",
                        new XAttribute("key", i.Key), new XAttribute("number", i.Number), new XAttribute("title", i.Title)))),
                    new XElement("preview", Preview),
                    new XElement("active", 0)).ToString());
            }

            if (function == Refused)
            {
                return (500, "");
            }

            // Looks up the input by the Input key in the query. AddInput carries no key, and
            // SaveVisiblePanels is only acknowledged.
            var input = Inputs.FirstOrDefault(i => i.Key == query["Input"]);
            switch (function)
            {
                case "AddInput":
                    var n = Inputs.Count + 1;
                    // The title is the file name after the '|'. For example,
                    // "VirtualSet|/VirtualSets/Studio B" gives "Studio B" with key k2.
                    Inputs.Add(new() { Key = "k" + n, Number = n, Title = Path.GetFileName(query["Value"]!.Split('|')[1]) });
                    break;
                case "PreviewInput":
                    Preview = input!.Number;
                    break;
                case "SetInputName":
                    input!.Title = query["Value"]!;
                    break;
            }

            return (200, "Function completed successfully.");
        }
    }

    private static CalneRelApiService Service(LoopbackServer server, JunctionResult? folder = null) =>
        new((_, _) => { }, server.BaseUrl, (_, _) => Task.FromResult(folder ?? JunctionResult.Ok("/VirtualSets/Studio B")));

    private static readonly VirtualSet StudioB = new() { Name = "Studio B", FolderPath = "/library/Studio B" };

    [Fact]
    public async Task An_import_to_Preview_adds_the_set_and_returns_the_new_input()
    {
        var host = new Host();
        using var server = new LoopbackServer(host.Handle);
        using var api = Service(server);

        var result = await api.ImportVirtualSetToPreviewAsync(StudioB);

        Assert.Equal(CalneRelImportStatus.Success, result.Status);
        Assert.Equal(("k2", "Studio B"), (result.InputKey, result.InputTitle));
        Assert.Equal(2, host.Preview);
        // The added path is the junction's folder, not StudioB's FolderPath "/library/Studio B".
        // It is URL-encoded, so '|' becomes %7C, '/' becomes %2F and the space becomes %20.
        Assert.Contains(server.Requests, r => r.PathAndQuery == "/?Function=AddInput&Value=VirtualSet%7C%2FVirtualSets%2FStudio%20B");
    }

    [Fact]
    public async Task A_loaded_input_is_found_by_title_and_switched_to_without_adding_another()
    {
        var host = new Host();
        using var server = new LoopbackServer(host.Handle);
        using var api = Service(server);

        // "studio a" finds "Studio A", so titles are matched without regard to case.
        Assert.Equal("k1", (await api.FindExistingVirtualSetAsync(new VirtualSet { Name = "studio a" }))?.Key);
        Assert.Null(await api.FindExistingVirtualSetAsync(new VirtualSet { Name = "Studio B" }));

        var result = await api.ImportVirtualSetToPreviewAsync(new VirtualSet { Name = "Studio A" });

        Assert.Equal((CalneRelImportStatus.Success, 1), (result.Status, host.Preview));
        Assert.DoesNotContain(server.Requests, r => r.PathAndQuery.Contains("AddInput"));
    }

    [Fact]
    public async Task A_material_is_added_and_renamed_and_a_refused_rename_reports_false()
    {
        var host = new Host();
        using var server = new LoopbackServer(host.Handle);
        using var api = Service(server);

        // The host titles the new input "clip01.mp4", and the following SetInputName renames it to
        // the given name, which is why Inputs[1] holds "片头".
        var result = await api.ImportVideoAsync("/materials/clip01.mp4", "片头");

        Assert.Equal((CalneRelImportStatus.Success, "k2", "片头"), (result.Status, result.InputKey, result.InputTitle));
        Assert.Equal("片头", host.Inputs[1].Title);
        // SetInputName now gets a 500 reply, which RenameInputAsync reports as false.
        host.Refused = "SetInputName";
        Assert.False(await api.RenameInputAsync("k1", "Studio C"));
    }

    /// <summary>
    /// A refused SaveVisiblePanels is reported as UiAutomationFailed. The other two steps map to
    /// statuses named after them.
    /// </summary>
    [Theory]
    [InlineData("AddInput", CalneRelImportStatus.AddInputFailed)]
    [InlineData("SaveVisiblePanels", CalneRelImportStatus.UiAutomationFailed)]
    [InlineData("PreviewInput", CalneRelImportStatus.PreviewFailed)]
    public async Task Each_refused_import_step_gives_its_status(string refused, CalneRelImportStatus expected)
    {
        using var server = new LoopbackServer(new Host { Refused = refused }.Handle);
        using var api = Service(server);

        Assert.Equal(expected, (await api.ImportVirtualSetToPreviewAsync(StudioB)).Status);
    }

    [Fact]
    public async Task A_failed_junction_stops_the_import_before_the_add_request()
    {
        using var server = new LoopbackServer(new Host().Handle);
        using var api = Service(server, JunctionResult.Fail(CalneRelImportStatus.AdminRequired, "需要管理员权限"));

        Assert.Equal(CalneRelImportStatus.AdminRequired, (await api.ImportVirtualSetToPreviewAsync(StudioB)).Status);
        Assert.DoesNotContain(server.Requests, r => r.PathAndQuery.Contains("AddInput"));
    }

    [Fact]
    public async Task A_host_that_stops_answering_is_unavailable_and_imports_report_it_not_running()
    {
        // Not in a using statement, because the test disposes the server halfway through to make
        // the host stop answering.
        var server = new LoopbackServer(new Host().Handle);
        using var api = new CalneRelApiService((_, _) => { }, server.BaseUrl);

        Assert.True(await api.IsApiAvailableAsync());
        Assert.Equal(("27.0.0.49", "1080p50"), (await api.GetVersionAsync(), await api.GetVideoFormatAsync()));

        server.Dispose();

        Assert.False(await api.IsApiAvailableAsync());
        Assert.False(api.IsProcessRunning());
        // After the server is gone, neither the set import nor the image import gets further than
        // the check that the host is running.
        Assert.Equal(CalneRelImportStatus.CalneRelNotRunning, (await api.ImportVirtualSetToPreviewAsync(StudioB)).Status);
        Assert.Equal(CalneRelImportStatus.CalneRelNotRunning, (await api.ImportImageAsync("/materials/bg.png")).Status);
    }

    [Fact]
    public async Task An_unreadable_calneRel_settings_file_gives_no_configured_format()
    {
        // Off Windows %AppData% follows $XDG_CONFIG_HOME.
        var config = Directory.CreateTempSubdirectory("calnerel-config").FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            var settings = Path.Combine(Directory.CreateDirectory(Path.Combine(config, "calneRel")).FullName, "settings.xml");
            // Port 1 is never contacted here. The configured format comes from the settings file,
            // which is written after the service exists, so it is read on each call.
            var api = new CalneRelApiService((_, _) => { }, "http://127.0.0.1:1/api/");
            File.WriteAllText(settings, "<settings><videoFormat>1080p50</videoFormat></settings>");
            Assert.Equal("1080p50", await api.GetConfiguredVideoFormatAsync());

            // Truncated XML gives null rather than an exception.
            File.WriteAllText(settings, "<settings><videoFormat>1080p");
            Assert.Null(await api.GetConfiguredVideoFormatAsync());
        }
        finally
        {
            // The environment variable belongs to the whole process, so it is restored for the
            // tests that run after this one.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(config, true);
        }
    }

    [Fact]
    public void The_configured_executable_is_used_when_it_exists()
    {
        // GetTempFileName creates an empty file, so the path exists, and appending ".missing"
        // gives one that does not.
        var exe = Path.GetTempFileName();
        try
        {
            Assert.Equal(exe, new CalneRelInstallationLocator().FindExecutable(exe));
            Assert.Null(new CalneRelInstallationLocator().FindExecutable(exe + ".missing"));
        }
        finally
        {
            File.Delete(exe);
        }
    }
}
