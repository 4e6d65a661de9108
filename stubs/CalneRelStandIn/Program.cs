// A stand-in for calneRel's Web Controller (its HTTP API), to try the program without calneRel.
// It is not calneRel: it renders nothing and loads no files; it keeps a list of inputs in memory
// and answers the requests that src/Services/CalneRelApiService.cs makes, as README.md's
// "calneRel host (Web Controller HTTP API)" table describes them.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace CalneRelStandIn;

internal static class Program
{
    private const string Version = "0.1.0-standin";
    private static readonly string[] InputTypes = ["VirtualSet", "Video", "Image"];

    private static readonly object Gate = new();
    private static readonly List<Input> Inputs = [];
    private static readonly List<string> RegisteredVirtualSets = [];
    private static string _videoFormat = "1080p25";
    private static int _preview;
    private static int _active;

    private sealed class Input
    {
        public required string Key { get; init; }
        public required int Number { get; init; }
        public required string Title { get; set; }
    }

    private static int Main(string[] args)
    {
        var port = 8088;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--video-format" && i + 1 < args.Length)
            {
                _videoFormat = args[++i];
            }
            else if (!int.TryParse(args[i], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535)
            {
                Console.Error.WriteLine("usage: CalneRelStandIn [port (default 8088)] [--video-format 1080p25]");
                return 2;
            }
        }

        var prefix = $"http://127.0.0.1:{port}/api/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        try
        {
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            // On Windows, http.sys may refuse this prefix to a non-administrator without a URL reservation.
            Console.Error.WriteLine($"cannot listen on {prefix}: {ex.Message}");
            Console.Error.WriteLine($"On Windows: run as administrator, or once: netsh http add urlacl url={prefix} user=%USERNAME%");
            return 1;
        }

        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            listener.Stop();
        };
        Console.WriteLine($"Stand-in for calneRel's Web Controller (not calneRel), version {Version}, video format {_videoFormat}");
        Console.WriteLine($"listening on {prefix}; Ctrl+C stops it");
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }

            _ = Task.Run(() => Serve(context));
        }

        return 0;
    }

    private static void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        var (status, body, note) = request.HttpMethod != "GET"
            ? (405, "Only GET is answered.", null)
            : Answer(request.Url!.AbsolutePath, HttpUtility.ParseQueryString(request.Url.Query));
        note ??= status >= 300 ? body : null;
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.RawUrl} -> {status}{(note is null ? "" : "  " + note)}");

        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = body.StartsWith('<') ? "text/xml; charset=utf-8" : "text/plain; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private static (int Status, string Body, string? Note) Answer(string path, NameValueCollection query)
    {
        if (path.TrimEnd('/') != "/api")
        {
            return (404, "Not found: the API is at /api/.", null);
        }

        var value = query["Value"];
        lock (Gate)
        {
            if (query["Function"] is not { } function)
            {
                return (200, StateXml(), null);
            }

            if (function == "AddInput")
            {
                return AddInput(value);
            }

            if (function == "RegisterVirtualSet")
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return (400, "RegisterVirtualSet needs Value=<config.xml path>.", null);
                }

                RegisteredVirtualSets.Add(value);
                return (200, "Function completed successfully.", $"registered {value} ({RegisteredVirtualSets.Count} so far)");
            }

            if (function is not ("SaveVisiblePanels" or "PreviewInput" or "ActiveInput" or "SetInputName"))
            {
                return (400, $"Unknown function: {function}", null);
            }

            // The program addresses an input by the key it read from the state.
            if (query["Input"] is not { Length: > 0 } key)
            {
                return (400, $"{function} needs Input=<key>.", null);
            }

            var input = Inputs.FirstOrDefault(candidate => candidate.Key == key);
            if (input is null)
            {
                return (404, $"No input with key {key}.", null);
            }

            switch (function)
            {
                case "PreviewInput":
                    _preview = input.Number;
                    return (200, "Function completed successfully.", $"preview = {input.Number} \"{input.Title}\"");
                case "ActiveInput":
                    _active = input.Number;
                    return (200, "Function completed successfully.", $"active = {input.Number} \"{input.Title}\"");
                case "SetInputName":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return (400, "SetInputName needs Value=<name>.", null);
                    }

                    var note = $"input {input.Number} \"{input.Title}\" renamed \"{value}\"";
                    input.Title = value;
                    return (200, "Function completed successfully.", note);
                default:
                    return (200, "Function completed successfully.", $"visible panels of input {input.Number} saved");
            }
        }
    }

    /// <summary>Value is "Type|path"; the input is titled after the path's last folder or file name.</summary>
    private static (int Status, string Body, string? Note) AddInput(string? value)
    {
        var separator = value?.IndexOf('|') ?? -1;
        var type = separator < 0 ? string.Empty : value![..separator];
        var path = separator < 0 ? string.Empty : value![(separator + 1)..].Trim();
        if (!InputTypes.Contains(type))
        {
            return (400, "AddInput needs Value=VirtualSet|<folder>, Video|<file> or Image|<file>.", null);
        }

        // Split on both separators, so a Windows path is named right on any machine.
        var title = path.TrimEnd('/', '\\').Split('/', '\\')[^1];
        if (title.Length == 0)
        {
            return (400, $"AddInput {type} needs a path.", null);
        }

        var input = new Input { Key = Guid.NewGuid().ToString(), Number = Inputs.Count + 1, Title = title };
        Inputs.Add(input);
        return (200, "Function completed successfully.", $"added {type} input {input.Number} \"{title}\" key {input.Key}");
    }

    private static string StateXml()
    {
        return new XElement("calneRel",
            new XElement("version", Version),
            new XElement("videoFormat", _videoFormat),
            new XElement("inputs", Inputs.Select(input => new XElement("input",
                new XAttribute("key", input.Key),
                new XAttribute("number", input.Number),
                new XAttribute("title", input.Title)))),
            new XElement("preview", _preview),
            new XElement("active", _active)).ToString();
    }
}
