using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BackupManager.Application.Updates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BackupManager.Service.Workers;

/// <summary>
/// Локальные клиенты по именованному каналу «BackupManager», несколько сразу. Одна строка JSON —
/// один запрос <c>{"id":1,"method":"jobs.list","params":{}}</c>, одна строка — ответ
/// <c>{"id":1,"result":…}</c> или <c>{"id":1,"error":"…"}</c>. Методы: <c>jobs.list</c>,
/// <c>job.run</c> (jobId), <c>operations.list</c>, <c>operation.get</c> (operationId), <c>update.get</c>.
/// Неизвестный метод или испорченная строка получают ошибку, соединение остаётся открытым.
/// </summary>
public sealed class IpcServerWorker(IBackupManagerService service, RunningOperations operations, UpdateService updates,
    IpcConnections connections, ILogger<IpcServerWorker> logger) : BackgroundService
{
    public const string PipeName = "BackupManager";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("IPC: канал {Pipe} открыт для локальных клиентов", PipeName);
        while (!stoppingToken.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await pipe.WaitForConnectionAsync(stoppingToken); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); break; }
            _ = ServeAsync(pipe, stoppingToken);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        connections.Opened();
        try
        {
            using var reader = new StreamReader(pipe);
            await using var writer = new StreamWriter(pipe) { AutoFlush = true };
            while (await reader.ReadLineAsync(ct) is { } line)
                await writer.WriteLineAsync(Answer(line));
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // клиент ушёл или служба останавливается
        }
        finally
        {
            connections.Closed();
            await pipe.DisposeAsync();
        }
    }

    private string Answer(string line)
    {
        JsonNode? id = null;
        try
        {
            var request = JsonNode.Parse(line) as JsonObject ?? throw new JsonException("запрос — не объект JSON");
            id = request["id"]?.DeepClone();
            var parameters = request["params"] as JsonObject;
            object? result = (string?)request["method"] switch
            {
                "jobs.list" => service.ListJobs(),
                "job.run" => service.StartJob(GuidParameter(parameters, "jobId"), scheduled: false),
                "operations.list" => operations.Snapshot(),
                "operation.get" => operations.Get(GuidParameter(parameters, "operationId"))
                    ?? throw new ArgumentException("операция не найдена"),
                "update.get" => updates.State,
                var method => throw new ArgumentException($"неизвестный метод «{method}»")
            };
            return new JsonObject { ["id"] = id, ["result"] = JsonSerializer.SerializeToNode(result, Json) }.ToJsonString();
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException or InvalidOperationException)
        {
            return new JsonObject { ["id"] = id, ["error"] = ex.Message }.ToJsonString();
        }
    }

    private static Guid GuidParameter(JsonObject? parameters, string name) =>
        Guid.Parse((string?)parameters?[name] ?? throw new ArgumentException($"нет параметра {name}"));
}
