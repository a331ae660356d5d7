/*
 * Runs GetMyIdViaProcess against a shell script placed at the client's executable path. The script
 * fills stderr past a pipe's capacity before printing the ID, so a reader that leaves stderr
 * undrained would hang.
 */
using EvvoDex.Services;
using Xunit;

namespace EvvoDex.Tests;

public class RudeskConfigManagerTests
{
    [Fact]
    public void Id_is_read_from_the_client_even_when_it_writes_much_to_stderr()
    {
        // The installed client, as a script: 200 KB to stderr (more than a pipe holds), then its ID.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORVILOR_IT_SUPPORT");
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "DORVILOR_IT_SUPPORT.exe");
        File.WriteAllText(exe, "#!/bin/sh\nhead -c 200000 /dev/zero >&2\necho 123456789\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The call runs on another task with a 20-second wait, so a hang fails the test instead of
        // stalling it.
        var read = Task.Run(() => new RudeskConfigManager().GetMyIdViaProcess());

        Assert.True(read.Wait(TimeSpan.FromSeconds(20)), "the client's ID was not read");
        Assert.Equal("123456789", read.Result);
    }
}
