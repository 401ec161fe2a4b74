using JalvolorSDKV2.StaticContent;
using Microsoft.Extensions.Logging;
using Spectre.Console;

namespace NorvoRio.Helpers;

/// <summary>Hands the status lines to the console, or to the logger when one is given.</summary>
public class ConsoleWriter(ILogger? logger)
{
    public async Task WriteAsync(CancellationToken token)
    {
        await foreach (string line in StaticValues.Log.Reader.ReadAllAsync(token))
        {
            if (logger == null)
                AnsiConsole.MarkupLineInterpolated($"[grey]{DateTime.Now:HH:mm:ss}[/] {line}");
            else
                logger.LogInformation("{Status}", line);
        }
    }
}
