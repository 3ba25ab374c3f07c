/*
 * The pipe's JSON conventions over the contract types: camelCase names, case-insensitive reads,
 * one field for each alias pair.
 */
using System.Text.Json;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Service.Tests;

public class ContractWireTests
{
    private static readonly JsonSerializerOptions PipeJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    [Fact]
    public void CommandAndResponseRoundTripWithOneFieldPerAliasPair()
    {
        var command = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.OpenScanner,
            SourceName = "Feeder A",
            ActivationKey = "key",
            TimeoutMs = 9000,
            Parameters = new RALDANOScanParameters { Resolution = 200, ColorMode = RALDANOColorMode.BlackAndWhite, BarcodeFormats = { RALDANOBarcodeFormat.QRCode } }
        };
        var response = new RALDANOScanResponse
        {
            RequestId = command.RequestId,
            Success = true,
            Message = "done",
            Status = RALDANOScanStatus.Completed,
            ScannerStatus = new RALDANOScannerStatus { IsOnline = true, CurrentSourceName = "Feeder A" },
            Images = [new RALDANOScannedImage { PageNumber = 1, Format = RALDANOImageFormat.BMP, FileSizeBytes = 42, Base64Data = "AA==" }]
        };

        var commandJson = JsonSerializer.Serialize(command, PipeJson);
        var responseJson = JsonSerializer.Serialize(response, PipeJson);

        Assert.Equal(commandJson, JsonSerializer.Serialize(JsonSerializer.Deserialize<RALDANOScanCommand>(commandJson, PipeJson), PipeJson));
        var readBack = JsonSerializer.Deserialize<RALDANOScanResponse>(responseJson.Replace("\"success\"", "\"Success\""), PipeJson)!;
        Assert.Equal(responseJson, JsonSerializer.Serialize(readBack, PipeJson));

        // Aliases read the one field they stand for and add none to the wire.
        Assert.Equal(RALDANOCommandType.OpenSource, JsonSerializer.Deserialize<RALDANOScanCommand>(commandJson, PipeJson)!.CommandType);
        Assert.True(readBack.success && readBack.IsSuccess);
        Assert.Equal("done", readBack.errorMessage);
        Assert.Equal(42, readBack.Images![0].Length);
        var names = JsonDocument.Parse(responseJson).RootElement.EnumerateObject().Select(p => p.Name).ToList();
        Assert.Equal(names.Count, names.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.DoesNotContain("isSuccess", names);
        Assert.DoesNotContain("errorMessage", names);
        Assert.True(((JsonElement)readBack.status!).GetProperty("isOnline").GetBoolean());
    }
}
