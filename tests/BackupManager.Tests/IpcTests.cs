/*
 * Starts IpcServerWorker on its named pipe over the service graph from ServiceJobTests and talks
 * to it as a client, with one JSON object per line in each direction. Each test gets a fresh data
 * folder and worker, and an UpdateService with an empty fake source answers the update methods.
 * Teardown stops the worker and waits until no operation is running before disposing the services,
 * so a job a test started can finish first.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;
using BackupManager.Application.Jobs;
using BackupManager.Application.Updates;
using BackupManager.Core;
using BackupManager.Infrastructure.Updates;
using BackupManager.Service;
using BackupManager.Service.Workers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests;

public class IpcTests : IAsyncLifetime
{
    private ServiceProvider _services = null!;
    private IpcServerWorker _worker = null!;

    public async Task InitializeAsync()
    {
        TestEnvironment.ResetData();
        _services = await ServiceJobTests.ServicesAsync();
        var folder = TestEnvironment.TempFolder();
        // Built by hand, with its state file and downloads in a temporary folder and a
        // BackupIdleGate over the same JobLockManager and RunningOperations that the worker uses.
        var updates = new UpdateService(
            new UpdateOptions
            {
                Product = SiteProduct.Backupper, ProductName = "DralaRex Backupper", CurrentVersion = new Version(1, 0, 0),
                StateFile = Path.Combine(folder, "update.json"), DownloadDirectory = folder
            },
            new FakeUpdateSource("", []), new RecordingLauncher(),
            new BackupIdleGate(_services.GetRequiredService<JobLockManager>(), _services.GetRequiredService<RunningOperations>(), TimeProvider.System),
            new UpdateFolderGuard(), new TestSigner().Trust, TimeProvider.System, NullLogger<UpdateService>.Instance, () => 0);
        _worker = new IpcServerWorker(_services.GetRequiredService<IBackupManagerService>(), _services.GetRequiredService<RunningOperations>(),
            updates, Connections, NullLogger<IpcServerWorker>.Instance);
        await _worker.StartAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await _worker.StopAsync(CancellationToken.None);
        await TestEnvironment.WaitUntil(() => _services.GetRequiredService<RunningOperations>().Count == 0);
        await _services.DisposeAsync();
    }

    /// <summary>
    /// The same instance is passed to the worker, so tests read Count to see how many clients are
    /// connected.
    /// </summary>
    private IpcConnections Connections { get; } = new();

    private sealed class Client : IDisposable
    {
        private readonly NamedPipeClientStream _pipe = new(".", IpcServerWorker.PipeName, PipeDirection.InOut);
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        public Client()
        {
            // Waits up to 5 seconds for the server's pipe.
            _pipe.Connect(5000);
            _reader = new StreamReader(_pipe);
            // AutoFlush sends each request line at once; without it, AskAsync would wait for a
            // reply to a request still in the writer's buffer.
            _writer = new StreamWriter(_pipe) { AutoFlush = true };
        }

        public async Task<JsonObject> AskAsync(string line)
        {
            await _writer.WriteLineAsync(line);
            // Reads exactly one reply line per request, so requests and replies must alternate.
            return (JsonObject)JsonNode.Parse((await _reader.ReadLineAsync())!)!;
        }

        public void Dispose() => _pipe.Dispose();
    }

    [Fact]
    public async Task Connected_clients_are_counted_and_the_count_drops_when_one_leaves()
    {
        using var first = new Client();
        using (var second = new Client())
        {
            await TestEnvironment.WaitUntil(() => Connections.Count == 2);
        }
        // Disposing the inner client must bring the count back down to 1.
        await TestEnvironment.WaitUntil(() => Connections.Count == 1);
    }

    [Fact]
    public async Task Jobs_are_listed_from_jobs_json_and_run_once_at_a_time()
    {
        // 3000 files keep the first run busy long enough for the second job.run to be refused.
        var job = ServiceJobTests.SavedJob(ServiceJobTests.SourceWithFiles(3000));
        using var client = new Client();

        var jobs = (await client.AskAsync("""{"id":1,"method":"jobs.list"}"""))["result"]!.AsArray();
        Assert.Equal(job.Id.ToString(), (string?)Assert.Single(jobs)!["jobId"]);
        Assert.Equal("Docs", (string?)jobs[0]!["name"]);

        var run = $$$"""{"id":2,"method":"job.run","params":{"jobId":"{{{job.Id}}}"}}""";
        var started = (await client.AskAsync(run))["result"]!;
        Assert.True((bool)started["started"]!);
        var operation = await client.AskAsync($$$"""{"id":3,"method":"operation.get","params":{"operationId":"{{{started["operationId"]}}}"}}""");
        Assert.Equal("Docs", (string?)operation["result"]!["title"]);
        var refused = (await client.AskAsync(run))["result"]!;
        Assert.False((bool)refused["started"]!);
        Assert.NotNull((string?)refused["refusal"]);
    }

    [Fact]
    public async Task A_malformed_line_or_unknown_method_gets_an_error_and_the_connection_stays_open()
    {
        using var client = new Client();

        Assert.NotNull((string?)(await client.AskAsync("{ not json"))["error"]);
        var unknown = await client.AskAsync("""{"id":7,"method":"jobs.destroy"}""");
        // The error reply echoes the request's id.
        Assert.Equal(7, (int)unknown["id"]!);
        Assert.NotNull((string?)unknown["error"]);
        // The connection still answers normally after both errors.
        Assert.Equal("Idle", (string?)(await client.AskAsync("""{"id":8,"method":"update.get"}"""))["result"]!["phase"]);
    }
}
